// Stand-in for Aspose.Email (a paid library that is not used here): only the members that
// MOCommunicator calls, written from those calls. The MIME work is handed on to MimeKit.
using System.IO;
using MimeKit;

namespace Aspose.Email
{
    /// <summary>
    /// A parsed MIME (RFC 822) message.
    /// </summary>
    public class MailMessage
    {
        internal MimeMessage Mime { get; }

        internal MailMessage(MimeMessage mime)
        {
            Mime = mime;
        }

        /// <summary>
        /// Parses the stream as a MIME message; a stream that is not one throws.
        /// </summary>
        public static MailMessage Load(Stream stream)
        {
            return new MailMessage(MimeMessage.Load(stream));
        }
    }

    /// <summary>
    /// How a message is saved; only EML is written.
    /// </summary>
    public class SaveOptions
    {
        public static SaveOptions DefaultEml { get; } = new SaveOptions();
    }
}
