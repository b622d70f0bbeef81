/*
 * Tests the Mail class along the paths a message takes. These run from MIME bytes to MapiMessage,
 * from MapiMessage to GraphMessage or JSON, into a mailbox folder, and back out as MIME. Sample(),
 * from the base class, supplies the same message each time, and the first test pins down its
 * contents for the later ones. Folder and listing tests follow, ending with a test that creates
 * eleven folders, messages and contacts and counts them all back.
 */
using System;
using System.Linq;
using System.Text;
using Aspose.Email.Mapi;
using MOCommunicator;
using Xunit;

namespace MOCommunicator.Tests
{
    public class MailTests : StandInTest
    {
        [Fact]
        public void ConvertMimeToMapi_ReadsRecipientsBodyAndAttachments()
        {
            // The sample has two To recipients, one CC, an HTML body, a text attachment and an
            // embedded message.
            MapiMessage mapi = Sample();

            Assert.Equal("Quarterly plan", mapi.Subject);
            Assert.Equal("alice@example.com", mapi.SenderEmailAddress);
            Assert.Equal(new[] { "bob@example.com", "dan@example.com" }, mapi.Recipients.Where(r => r.RecipientType == MapiRecipientType.MAPI_TO).Select(r => r.EmailAddress));
            Assert.Equal("carol@example.com", mapi.Recipients.Single(r => r.RecipientType == MapiRecipientType.MAPI_CC).EmailAddress);
            Assert.Equal(BodyContentType.Html, mapi.BodyType);
            Assert.Contains("Here is the plan.", mapi.BodyHtml);
            Assert.Equal("Step one.", Encoding.UTF8.GetString(mapi.Attachments[0].BinaryData).Trim());
            // The plain attachment has no ObjectData, while the second holds the embedded message,
            // readable through ToMapiMessage.
            Assert.Null(mapi.Attachments[0].ObjectData);
            Assert.Equal("Earlier note", mapi.Attachments[1].ObjectData.ToMapiMessage().Subject);
        }

        [Fact]
        public void ConvertMimeToMapi_NotMime_ReturnsNullWithError()
        {
            string error = string.Empty;
            // Empty input is not MIME, so conversion returns null and fills error instead of
            // throwing.
            Assert.Null(Mail.ConvertMimeToMapi(new byte[0], ref error));
            Assert.NotEmpty(error);
        }

        [Fact]
        public void ConvertMapiToGraphMessage_MapsRecipientsBodyAndAttachments()
        {
            string error = string.Empty;
            MapiMessage mapi = Sample();
            // With the embedded message's BinaryData cleared, the Graph attachment is still built
            // from its object data: it comes out as earlier.eml with its subject line in the
            // base64 content.
            mapi.Attachments[1].BinaryData = null;
            GraphMessage message = Mail.ConvertMapiToGraphMessage(mapi, ref error);

            Assert.Null(message.ErrorForThisMessage);
            Assert.Equal("alice@example.com", message.from.emailAddress.address);
            Assert.Equal(2, message.toRecipients.Count);
            Assert.Equal("Carol", message.ccRecipients[0].emailAddress.name);
            Assert.Equal("HTML", message.body.contentType);
            // The sent time keeps the sample's 10:15 wall-clock value with no time zone shift.
            Assert.Equal(new DateTime(2024, 12, 2, 10, 15, 0), message.sentDateTime);
            Assert.Equal(new[] { "notes.txt", "earlier.eml" }, message.attachments.Select(a => a.name));
            Assert.Contains("Subject: Earlier note", Encoding.UTF8.GetString(Convert.FromBase64String(message.attachments[1].contentBytes)));
        }

        [Fact]
        public void ConvertMapiToGraphMessage_FlagDueDateSafeNamesAndEmptyLists()
        {
            string error = string.Empty;
            MapiMessage mapi = Sample();
            // A slash in the file name is replaced by an underscore in the Graph attachment name.
            mapi.Attachments[0].LongFileName = "q1/notes.txt";

            GraphMessage message = Mail.ConvertMapiToGraphMessage(mapi, ref error);

            Assert.Equal("flagged", message.flag.flagStatus);
            // A flagged message carries its due date as a round-trip UTC string, with timeZone
            // "UTC".
            Assert.Equal("2024-12-06T12:00:00.0000000Z", message.flag.dueDateTime.dateTime);
            Assert.Equal("UTC", message.flag.dueDateTime.timeZone);
            Assert.Equal("q1_notes.txt", message.attachments[0].name);
            // The sample has no BCC recipients, and the empty list becomes null rather than an
            // empty array.
            Assert.Null(message.bccRecipients);

            string plain = "From: a@example.com\r\nSubject: s\r\n\r\nbody\r\n";
            // A bare MIME message with only From and Subject converts to notFlagged with no due
            // date. Its missing To list and attachments also become null.
            GraphMessage unflagged = Mail.ConvertMapiToGraphMessage(Mail.ConvertMimeToMapi(Encoding.UTF8.GetBytes(plain), ref error), ref error);
            Assert.Equal("notFlagged", unflagged.flag.flagStatus);
            Assert.Null(unflagged.flag.dueDateTime);
            Assert.Null(unflagged.toRecipients);
            Assert.Null(unflagged.attachments);
        }

        [Fact]
        public void CreateMail_FromJson_StoresTheMessage()
        {
            string error = string.Empty;
            string json = Mail.ConvertMapiMsgToJson(Sample(), ref error);
            // The second extended property in the JSON carries the submit time in UTC with a Z
            // suffix.
            var submitTime = System.Text.Json.JsonDocument.Parse(json).RootElement.GetProperty("singleValueExtendedProperties")[1];
            Assert.Equal("2024-12-02T10:15:00Z", submitTime.GetProperty("value").GetString());

            string id = Mail.CreateMail(json, "inbox", User, ref error);

            Assert.False(string.IsNullOrEmpty(id), error);
            // The stored item is fetched as MIME and parsed again, proving the round trip kept the
            // subject.
            var mime = Mail.GetMimeContent(User, id, ref error);
            Assert.Equal("Quarterly plan", Mail.ConvertMimeToMapi(mime.MimeBytes, ref error).Subject);
        }

        [Fact]
        public void CreateMail_FillsDatesAndTheThreeExtendedProperties()
        {
            string error = string.Empty;
            var message = new GraphMessage { subject = "No dates", body = new ItemBody { contentType = "Text", content = "x" } };

            // This overload takes a GraphMessage, returns bool and writes its defaults into the
            // object passed in, which the assertions then read.
            Assert.True(Mail.CreateMail(message, "inbox", User, ref error), error);

            // With no dates given, sentDateTime becomes the current time and receivedDateTime
            // copies it.
            Assert.True(DateTime.UtcNow - message.sentDateTime.Value < TimeSpan.FromMinutes(1));
            Assert.Equal(message.sentDateTime, message.receivedDateTime);
            // The three extended properties are added in this fixed order. The first is set to "4"
            // and the second to the sent time in UTC round-trip format.
            Assert.Equal(new[] { "Integer 0x0E07", "SystemTime 0x0039", "SystemTime 0x0E06" }, message.singleValueExtendedProperties.Select(p => p.id));
            Assert.Equal("4", message.singleValueExtendedProperties[0].value);
            Assert.Equal(message.sentDateTime.Value.ToUniversalTime().ToString("o"), message.singleValueExtendedProperties[1].value);
        }

        [Fact]
        public void UploadMapiMail_StoresTheMessageInTheFolder()
        {
            string error = string.Empty;
            Assert.True(Mail.UploadMapiMail(Sample(), "inbox", User, ref error), error);
            Assert.Equal(string.Empty, error);
            Assert.Single(Mail.GetMessages(User, "inbox", ref error).Data);
        }

        [Fact]
        public void GetMimeContent_DownloadsTheStoredMessage()
        {
            string error = string.Empty;
            Mail.UploadMapiMail(Sample(), "inbox", User, ref error);
            // The MessageId from the listing is the id GetMimeContent takes.
            string id = Mail.GetMessages(User, "inbox", ref error).Data[0].MessageId;

            MimeOperationResult result = Mail.GetMimeContent(User, id, ref error);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            MapiMessage downloaded = Mail.ConvertMimeToMapi(result.MimeBytes, ref error);
            Assert.Equal("Quarterly plan", downloaded.Subject);
            // The 3 recipients are the two To plus the one CC, and both attachments survive the
            // upload and download.
            Assert.Equal(3, downloaded.Recipients.Count);
            Assert.Equal(2, downloaded.Attachments.Count);

            // A missing id yields a failed result object rather than an exception.
            Assert.False(Mail.GetMimeContent(User, "missing", ref error).IsSuccess);
        }

        [Fact]
        public void CreateFolder_MakesAChildUnderTheParent()
        {
            string error = string.Empty;
            string parent = Mail.CreateFolder("Archive", null, User, ref error);
            string child = Mail.CreateFolder("2024", parent, User, ref error);

            Assert.False(string.IsNullOrEmpty(child), error);
            var children = Mail.GetFolders(ref error, User, parent);
            Assert.Equal(child, children.Single().Id);
            Assert.Equal(parent, children.Single().ParentId);
        }

        [Fact]
        public void GetFolders_ListsTheMailboxFolders()
        {
            string error = string.Empty;
            var folders = Mail.GetFolders(ref error, User);
            Assert.Equal(string.Empty, error);
            // A new mailbox lists exactly these four folders in this order, which the count in
            // Paging_EveryPageComesBack builds on.
            Assert.Equal(new[] { "Inbox", "Drafts", "Sent Items", "Deleted Items" }, folders.Select(f => f.DisplayName));
        }

        [Fact]
        public void GetMessagesAndGetMailItemList_ListTheFolder()
        {
            string error = string.Empty;
            // JSON holding only a subject is enough to create a draft.
            string id = Mail.CreateMail("{\"subject\":\"one\"}", "drafts", User, ref error);

            MessageOperationResult result = Mail.GetMessages(User, "drafts", ref error);
            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal(id, result.Data.Single().MessageId);
            Assert.Equal(id, Mail.GetMailItemList(User, "drafts", ref error).Single().MessageId);
        }

        [Fact]
        public void Paging_EveryPageComesBack()
        {
            string error = string.Empty;
            for (int i = 0; i < 11; i++)
            {
                Mail.CreateFolder("Folder " + i, null, User, ref error);
                Mail.CreateMail("{\"subject\":\"m" + i + "\"}", "inbox", User, ref error);
                Contacts.UploadContact(new Contact { displayName = "c" + i }, User, null, ref error);
            }

            // The 15 folders are the four default folders plus the eleven made in the loop. The
            // counts of 11 show that each listing returns every created item.
            Assert.Equal(15, Mail.GetFolders(ref error, User).Count);
            Assert.Equal(11, Mail.GetMessages(User, "inbox", ref error).Data.Count);
            Assert.Equal(11, Mail.GetMailItemList(User, "inbox", ref error).Count);
            Assert.Equal(11, Contacts.GetContactItemsList(ref error, User).Count);
            Assert.Equal(11, Contacts.GetContactItemsListInResponse(ref error, User).Count);
        }
    }
}
