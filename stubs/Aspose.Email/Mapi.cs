// Stand-in for Aspose.Email's MAPI types (a paid library that is not used here): only the members
// that MOCommunicator calls, written from those calls. A MapiMessage is read from a MimeKit message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;
using MimeKit.Utils;

namespace Aspose.Email.Mapi
{
    public enum BodyContentType { PlainText, Html }

    public enum MapiRecipientType { MAPI_TO = 1, MAPI_CC = 2, MAPI_BCC = 3 }

    public static class MapiPropertyTag
    {
        public const long PR_FLAG_STATUS = 0x10900003;
        public const long PR_REPLY_TIME = 0x00300040;
    }

    public class MapiProperty
    {
        private readonly object m_value;

        internal MapiProperty(object value)
        {
            m_value = value;
        }

        public long GetLong() => Convert.ToInt64(m_value);

        public DateTime GetDateTime() => (DateTime)m_value;
    }

    /// <summary>
    /// Properties by tag; a tag the message does not have gives null.
    /// </summary>
    public class MapiPropertyCollection
    {
        private readonly Dictionary<long, MapiProperty> m_items = new Dictionary<long, MapiProperty>();

        public MapiProperty this[long tag]
        {
            get => m_items.TryGetValue(tag, out var prop) ? prop : null;
            internal set => m_items[tag] = value;
        }
    }

    public class MapiRecipient
    {
        public string DisplayName { get; set; }
        public string EmailAddress { get; set; }
        public MapiRecipientType RecipientType { get; set; }
    }

    /// <summary>
    /// The message carried by an attached message/rfc822 part.
    /// </summary>
    public class MapiObjectData
    {
        private readonly MimeMessage m_message;

        internal MapiObjectData(MimeMessage message)
        {
            m_message = message;
        }

        public MapiMessage ToMapiMessage() => new MapiMessage(m_message);
    }

    public class MapiAttachment
    {
        public string LongFileName { get; set; }
        public string FileName { get; set; }
        public string DisplayName { get; set; }
        public string MimeTag { get; set; }
        public byte[] BinaryData { get; set; }
        public MapiObjectData ObjectData { get; set; }
    }

    /// <summary>
    /// A message in MAPI terms, read from the parsed MIME message it keeps for saving.
    /// </summary>
    public class MapiMessage
    {
        private readonly MimeMessage m_mime;

        public string Subject { get; set; }
        public string SenderName { get; set; }
        public string SenderEmailAddress { get; set; }
        public DateTime ClientSubmitTime { get; set; }
        public DateTime DeliveryTime { get; set; }
        public string Body { get; set; }
        public string BodyHtml { get; set; }
        public BodyContentType BodyType { get; set; }
        public List<MapiRecipient> Recipients { get; } = new List<MapiRecipient>();
        public List<MapiAttachment> Attachments { get; } = new List<MapiAttachment>();
        public string[] Categories { get; set; }
        public MapiPropertyCollection Properties { get; } = new MapiPropertyCollection();

        internal MapiMessage(MimeMessage mime)
        {
            m_mime = mime;
            Subject = mime.Subject;
            var from = mime.From.Mailboxes.FirstOrDefault();
            SenderName = from?.Name;
            SenderEmailAddress = from?.Address;
            ClientSubmitTime = DeliveryTime = mime.Headers.Contains(HeaderId.Date) ? mime.Date.UtcDateTime : DateTime.MinValue;
            Body = mime.TextBody;
            BodyHtml = mime.HtmlBody;
            BodyType = BodyHtml != null ? BodyContentType.Html : BodyContentType.PlainText;

            AddRecipients(mime.To, MapiRecipientType.MAPI_TO);
            AddRecipients(mime.Cc, MapiRecipientType.MAPI_CC);
            AddRecipients(mime.Bcc, MapiRecipientType.MAPI_BCC);

            foreach (var part in mime.BodyParts.Where(p => p.IsAttachment || p is MessagePart))
                Attachments.Add(ToAttachment(part));

            Categories = mime.Headers[HeaderId.Keywords]?.Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).ToArray();

            // The MIME-to-MAPI mapping of the follow-up fields: X-Message-Flag marks the message
            // flagged (2), and Reply-By gives the reply time.
            if (mime.Headers.Contains("X-Message-Flag"))
                Properties[MapiPropertyTag.PR_FLAG_STATUS] = new MapiProperty(2L);
            if (DateUtils.TryParse(mime.Headers["Reply-By"] ?? string.Empty, out DateTimeOffset replyBy))
                Properties[MapiPropertyTag.PR_REPLY_TIME] = new MapiProperty(replyBy.UtcDateTime);
        }

        public static MapiMessage FromMailMessage(MailMessage message) => new MapiMessage(message.Mime);

        /// <summary>
        /// Writes the message as EML.
        /// </summary>
        public void Save(Stream stream, SaveOptions options)
        {
            // This stub ignores the options argument and always writes the kept MIME message as
            // EML, whereas Aspose.Email writes the format the given SaveOptions names.
            m_mime.WriteTo(stream);
        }

        private void AddRecipients(InternetAddressList list, MapiRecipientType type)
        {
            foreach (var mailbox in list.Mailboxes)
                Recipients.Add(new MapiRecipient { DisplayName = mailbox.Name, EmailAddress = mailbox.Address, RecipientType = type });
        }

        private static MapiAttachment ToAttachment(MimeEntity part)
        {
            string fileName = part.ContentDisposition?.FileName ?? part.ContentType.Name;
            var attachment = new MapiAttachment
            {
                LongFileName = fileName,
                FileName = fileName,
                DisplayName = fileName,
                MimeTag = part.ContentType.MimeType
            };

            using var ms = new MemoryStream();
            if (part is MessagePart messagePart)
            {
                messagePart.Message.WriteTo(ms);
                attachment.ObjectData = new MapiObjectData(messagePart.Message);
                attachment.DisplayName ??= messagePart.Message.Subject;
            }
            else
            {
                ((MimePart)part).Content?.DecodeTo(ms);
            }

            attachment.BinaryData = ms.ToArray();
            return attachment;
        }
    }

    /// <summary>
    /// A calendar item in MAPI terms: what MapiToEwsConverter reads.
    /// </summary>
    public class MapiCalendar
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Location { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }
}
