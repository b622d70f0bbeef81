/*
 * Runs one pass of the library against two mailboxes and prints a line per step. One
 * TokkenHandler, LogGenerator and ExecutionController are built once and handed to the mail,
 * contact and calendar operations, so all of them share the cached tokens, the log file and the
 * controller. Results feed later steps. The message read from the .eml file is uploaded, and its
 * sender becomes a contact. Its subject, body and submit time become an appointment. The created
 * mail folder's id drives the listing, and the first listed message's id drives the MIME download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Aspose.Email.Mapi;
using CommonAPI;
using LocalOprations.PstToO365;
using Microsoft.Exchange.WebServices.Data;

namespace MOCommunicator.Example
{
    /// <summary>
    /// Does what the migration program does with this library: builds the real classes, then moves
    /// one message, a contact made from its sender and an appointment made from it, printing one
    /// line per step.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // The six arguments are, in order: tenant, client id, secret, source user, target user
            // and the .eml path. With fewer than six, it prints usage and exits with 1 before
            // anything is built.
            if (args.Length < 6)
            {
                Console.WriteLine("Usage: example TENANT CLIENT SECRET SOURCE TARGET FILE.eml");
                return 1;
            }

            string sourceUser = args[3];
            string targetUser = args[4];
            // Gives each run its own folder names: a run at 14:05:09 ends them in "-140509", so
            // running again does not reuse the folders of an earlier run.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");

            var logger = new LogGenerator(Path.Combine(Directory.GetCurrentDirectory(), "example.log"));
            var tokenHandler = new TokkenHandler(args[0], args[1], args[2]);
            var ctrl = new ExecutionController();
            var mail = new MailOperations(tokenHandler, logger, ctrl);
            // Only the mail operations get the source and target pair; the contact and calendar
            // calls below are passed a user id on each call instead.
            mail.SetUser(new UserContext
            {
                User = new MigrationUser { SourceUser = new UserInfo { UserId = sourceUser }, DestinationUser = new UserInfo { UserId = targetUser } }
            });
            var contacts = new ContactOprations(tokenHandler, logger, ctrl);
            var calendar = new CalendarOperations(tokenHandler, logger, ctrl);

            ConnectivityGuard.WaitUntilInternetAvailable(logger, ctrl);
            Console.WriteLine("Connectivity: online");

            // Mail
            string error = string.Empty;
            // Every step clears error before its call, because a reason written by an earlier call
            // would otherwise be printed under this step. The message may come back null, so the
            // later uses read it through ?.
            MapiMessage message = mail.ConvertMimeToMapi(File.ReadAllBytes(args[5]), ref error);
            Print("Mail: ConvertMimeToMapi", "subject '" + message?.Subject + "'", error);

            error = string.Empty;
            string mailFolderId = mail.CreateFolder("Migrated mail " + stamp, null, targetUser, ref error);
            Print("Mail: CreateFolder", "folder " + mailFolderId, error);

            error = string.Empty;
            bool uploaded = mail.UploadMapiMail(message, mailFolderId, targetUser, ref error);
            Print("Mail: UploadMapiMail", uploaded ? "uploaded" : "not uploaded", error);

            error = string.Empty;
            MessageOperationResult messages = mail.GetMessages(targetUser, mailFolderId, ref error);
            // GetMessages and GetMimeContent report failure on their result objects, so
            // ErrorMessage is printed when IsSuccess is false and error is printed otherwise.
            Print("Mail: GetMessages", (messages.Data?.Count ?? 0) + " message(s)", messages.IsSuccess ? error : messages.ErrorMessage);

            error = string.Empty;
            // With no listed messages the id is null, and it is still passed to GetMimeContent.
            string firstId = messages.Data?.Count > 0 ? messages.Data[0].MessageId : null;
            MimeOperationResult mime = mail.GetMimeContent(targetUser, firstId, ref error);
            Print("Mail: GetMimeContent", (mime.MimeBytes?.Length ?? 0) + " bytes", mime.IsSuccess ? error : mime.ErrorMessage);

            error = string.Empty;
            // Without downloaded bytes, the conversion is skipped and the printed subject is
            // empty.
            MapiMessage downloaded = mime.MimeBytes == null ? null : mail.ConvertMimeToMapi(mime.MimeBytes, ref error);
            Print("Mail: ConvertMimeToMapi (downloaded)", "subject '" + downloaded?.Subject + "'", error);

            error = string.Empty;
            List<MailFolder> folders = mail.GetFolders(ref error, targetUser);
            Print("Mail: GetFolders", string.Join(", ", folders.ConvertAll(f => f.DisplayName)), error);

            // Contacts
            error = string.Empty;
            string contactFolderId = contacts.CreateContactFolder(ref error, targetUser, "Migrated contacts " + stamp);
            Print("Contacts: CreateContactFolder", "folder " + contactFolderId, error);

            error = string.Empty;
            var contact = new Contact
            {
                displayName = message?.SenderName,
                emailAddresses = new List<TypedEmailAddress> { new TypedEmailAddress { address = message?.SenderEmailAddress, name = message?.SenderName } }
            };
            string contactId = contacts.UploadContact(contact, targetUser, contactFolderId, ref error);
            // Error is printed only when no contact id came back, so text left in error by a
            // failed attempt before a successful one is not shown as a failure.
            Print("Contacts: UploadContact", "contact " + contactId, contactId == null ? error : null);

            error = string.Empty;
            List<Contact> contactList = contacts.GetContactItemsList(ref error, targetUser, contactFolderId);
            Print("Contacts: GetContactItemsList", string.Join(", ", contactList.ConvertAll(c => c.displayName)), error);

            // Calendar
            error = string.Empty;
            // Falls back to the current UTC time when there is no message or its submit time is
            // DateTime.MinValue. The appointment always lasts one hour from that start.
            DateTime start = message == null || message.ClientSubmitTime == DateTime.MinValue ? DateTime.UtcNow : message.ClientSubmitTime;
            var mapiCalendar = new MapiCalendar { Subject = message?.Subject, Body = message?.Body, Location = "Online", StartDate = start, EndDate = start.AddHours(1) };
            // The appointment is created with no folder in the source mailbox, then read back from
            // there and copied into a new calendar folder of the target mailbox.
            string eventId = calendar.CreateAppointmentMapiInTarget(mapiCalendar, null, sourceUser, ref error);
            Print("Calendar: CreateAppointmentMapiInTarget", "event " + eventId, error);

            error = string.Empty;
            List<CalendarEvent> events = calendar.GetCalendarEventsItem(sourceUser, null, ref error);
            Print("Calendar: GetCalendarEventsItem", (events?.Count ?? 0) + " event(s)", error);

            error = string.Empty;
            Appointment appointment = calendar.getEventContent(sourceUser, eventId, ref error);
            Print("Calendar: getEventContent", "subject '" + appointment?.Subject + "'", error);

            error = string.Empty;
            FolderId calendarFolderId = calendar.CreateCalendarFolder(null, "Migrated calendar " + stamp, targetUser, ref error);
            Print("Calendar: CreateCalendarFolder", "folder " + calendarFolderId?.UniqueId, error);

            error = string.Empty;
            string copiedId = calendar.CreateAppointmentInTarget(appointment, calendarFolderId, targetUser, ref error);
            Print("Calendar: CreateAppointmentInTarget", "event " + copiedId, error);

            return 0;
        }

        /// <summary>
        /// A non-empty error replaces the result text in the printed line.
        /// </summary>
        private static void Print(string step, string result, string error)
        {
            Console.WriteLine(string.IsNullOrEmpty(error) ? step + ": " + result : step + ": ERROR " + error);
        }
    }
}
