/*
 * Exercises the Calendar class against the mailbox that the StandInTest base exposes as User, with
 * NewUser giving a second mailbox and Log holding the logged text. Covered are folder creation and
 * listing, saving appointments from MapiCalendar or EWS Appointment objects, reading them back
 * with getEventContent, and copying between mailboxes. Most tests save through one Calendar method
 * and read back through another, so one assertion checks both. The Single() calls require that the
 * mailbox holds only what the test itself created. Failures arrive through the ref error string,
 * so tests check that string directly.
 */
using System;
using System.Linq;
using System.Text;
using Aspose.Email.Mapi;
using Microsoft.Exchange.WebServices.Data;
using MOCommunicator;
using Xunit;

namespace MOCommunicator.Tests
{
    public class CalendarTests : StandInTest
    {
        /// <summary>
        /// Saves a one-hour appointment in the default calendar, chosen by the null folder, and
        /// returns its id. The start is fixed at 09:00 UTC, so the end is 10:00 UTC.
        /// </summary>
        private string SaveAppointment(string subject)
        {
            string error = string.Empty;
            var start = new DateTime(2025, 3, 4, 9, 0, 0, DateTimeKind.Utc);
            var calendarItem = new MapiCalendar { Subject = subject, Body = "Agenda", Location = "Room 1", StartDate = start, EndDate = start.AddHours(1) };
            return Calendar.CreateAppointmentMapiInTarget(calendarItem, null, User, ref error);
        }

        [Fact]
        public void GetFolders_ListsCalendarFolders()
        {
            string error = string.Empty;
            string id = Calendar.CreateFolder("Projects", null, User, ref error);

            // A null parent both creates and lists at the calendar root, so the folder made above
            // must be the only one found.
            var folder = Calendar.GetFolders(ref error, User, null).Single();

            Assert.Equal(id, folder.Id);
            Assert.Equal("Projects", folder.DisplayName);
            Assert.Equal("IPF.Appointment", folder.FolderType);
        }

        [Fact]
        public void CreateCalendarFolder_MakesAChildUnderTheParent()
        {
            string error = string.Empty;
            FolderId parent = Calendar.CreateCalendarFolder(null, "Teams", User, ref error);
            // The parent's UniqueId is passed as a string, and listing under it returns just the
            // child, so the folders nest rather than both landing at the root.
            FolderId child = Calendar.CreateCalendarFolder(parent.UniqueId, "Red team", User, ref error);

            Assert.NotNull(child);
            Assert.Equal(child.UniqueId, Calendar.GetCalendarFolders(User, parent.UniqueId, ref error).Single().Id);
        }

        [Fact]
        public void CreateAppointmentMapiInTarget_SavesInTheCalendar()
        {
            string id = SaveAppointment("Planning");

            string error = string.Empty;
            Appointment saved = Calendar.getEventContent(User, id, ref error);
            Assert.Equal("Planning", saved.Subject);
            Assert.Equal("Room 1", saved.Location);
            // 10:00 UTC is the 09:00 start plus the one hour added in SaveAppointment, which
            // proves the end time survived the save and the bind.
            Assert.Equal(new DateTime(2025, 3, 4, 10, 0, 0, DateTimeKind.Utc), saved.End);
        }

        [Fact]
        public void GetCalendarEventsItem_ListsIdsAndSubjects()
        {
            string id = SaveAppointment("Weekly");
            string error = string.Empty;

            var events = Calendar.GetCalendarEventsItem(User, null, ref error);

            Assert.Equal(string.Empty, error);
            Assert.Equal(id, events.Single().Id);
            Assert.Equal("Weekly", events.Single().Subject);
        }

        [Fact]
        public void GetEventContent_BindsTheWholeAppointment()
        {
            string id = SaveAppointment("Review");
            string error = string.Empty;

            Appointment appointment = Calendar.getEventContent(User, id, ref error);

            Assert.Equal("Agenda", appointment.Body.Text);
            // An id that matches nothing gives null and puts the store's message in error instead
            // of throwing.
            Assert.Null(Calendar.getEventContent(User, "unknown", ref error));
            Assert.Equal("The specified object was not found in the store.", error);
        }

        [Fact]
        public void CreateAppointmentInTarget_CopiesIntoAnotherMailbox()
        {
            string error = string.Empty;
            // The source is built with a null service and exists only once
            // CreateAppointmentInTarget saves it. The whitespace category and the two attachment
            // kinds test what a copy keeps.
            var source = new Appointment(null) { Subject = "Launch", Importance = Importance.High };
            source.RequiredAttendees.Add(new Attendee("bob@example.com"));
            source.OptionalAttendees.Add(new Attendee("carol@example.com"));
            source.Categories.Add("Red");
            source.Categories.Add(" ");
            source.Attachments.AddFileAttachment("brief.txt", Encoding.UTF8.GetBytes("brief"));
            var note = source.Attachments.AddItemAttachment<EmailMessage>();
            note.Name = "Note";
            note.Item.MimeContent = new MimeContent("UTF-8", Encoding.UTF8.GetBytes("Subject: Note\r\n\r\nText\r\n"));
            string sourceId = Calendar.CreateAppointmentInTarget(source, null, User, ref error);
            // The copy is made from the bound item, so every property and attachment it copies
            // comes from the store.
            Appointment bound = Calendar.getEventContent(User, sourceId, ref error);

            string target = NewUser();
            FolderId folder = Calendar.CreateCalendarFolder(null, "Copied", target, ref error);
            string copyId = Calendar.CreateAppointmentInTarget(bound, folder, target, ref error);

            Assert.Equal(string.Empty, error);
            Appointment copy = Calendar.getEventContent(target, copyId, ref error);
            Assert.Equal(Importance.High, copy.Importance);
            Assert.Equal("bob@example.com", copy.RequiredAttendees.Single().Address);
            Assert.Equal("carol@example.com", copy.OptionalAttendees.Single().Address);
            // The whitespace-only category is dropped in copying, leaving only "Red".
            Assert.Equal(new[] { "Red" }, copy.Categories);
            var attachment = copy.Attachments.OfType<FileAttachment>().Single();
            // Listed attachments carry no content until Load fetches it, and the item attachment
            // needs its MIME content requested by name.
            attachment.Load();
            Assert.Equal("brief", Encoding.UTF8.GetString(attachment.Content));
            var item = copy.Attachments.OfType<ItemAttachment>().Single();
            item.Load(ItemSchema.MimeContent);
            Assert.Equal("Note", item.Name);
            Assert.StartsWith("Subject: Note", Encoding.UTF8.GetString(item.Item.MimeContent.Content));
            Assert.Equal(copyId, Calendar.GetCalendarEventsItem(target, folder.UniqueId, ref error).Single().Id);
        }

        [Fact]
        public void CreateAppointmentInTarget_FromAListedItem_FallsBackForUnloadedFields()
        {
            SaveAppointment("Listed");
            string error = string.Empty;
            ExchangeService service = Tokens.GetExchangeService(ref error);
            // The view loads only id and subject. Copying this item therefore shows that unloaded
            // fields fall back to empty strings and DateTime.MinValue rather than failing.
            var view = new ItemView(10, 0) { PropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject) };
            var listed = (Appointment)service.FindItems(new FolderId(WellKnownFolderName.Calendar, new Mailbox(User)), view).Items.Single();

            string target = NewUser();
            string copyId = Calendar.CreateAppointmentInTarget(listed, null, target, ref error);

            Appointment copy = Calendar.getEventContent(target, copyId, ref error);
            Assert.Equal("Listed", copy.Subject);
            Assert.Equal(string.Empty, copy.Location);
            Assert.Equal(string.Empty, copy.Body.Text);
            Assert.Equal(DateTime.MinValue, copy.Start);
        }

        [Fact]
        public void HarmlessMistakes_AreRefused()
        {
            string error = string.Empty;
            // A blank id returns null without writing to error, unlike the unknown id, which
            // reports the store's message.
            Assert.Null(Calendar.getEventContent(User, " ", ref error));
            Assert.Equal(string.Empty, error);

            Calendar.CreateCalendarFolder(null, "Twice", User, ref error);
            // error is reset so the next assertions see only what the duplicate call wrote.
            error = string.Empty;
            Assert.Null(Calendar.CreateCalendarFolder(null, "Twice", User, ref error));
            Assert.Contains("already exists", error);
            Assert.Contains("[WARN] Calendar folder already exists: Twice", Log);
        }
    }
}
