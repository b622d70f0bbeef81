/*
 * Sets up each test with a token handler, a logger writing to its own temporary log file, an
 * execution controller and a random user address. The mail, contact and calendar operation classes
 * are built from that one shared token handler, logger and controller. Sample parses a fixed
 * multipart MIME message into a MapiMessage through the mail operations.
 */
using System;
using System.IO;
using System.Text;
using Aspose.Email.Mapi;
using CommonAPI;
using LocalOprations.PstToO365;
using MOCommunicator;

namespace MOCommunicator.Tests
{
    /// <summary>
    /// Builds the classes as the migration program does, against the stand-ins, with a mailbox of
    /// its own per test.
    /// </summary>
    public abstract class StandInTest
    {
        /// <summary>
        /// Two To recipients, one Cc, follow-up and reply-by headers, an HTML body part, a text
        /// file attachment and an attached message/rfc822 part.
        /// </summary>
        protected const string SampleMime =
            "From: Alice <alice@example.com>\r\n" +
            "To: Bob <bob@example.com>, Dan <dan@example.com>\r\n" +
            "Cc: Carol <carol@example.com>\r\n" +
            "Subject: Quarterly plan\r\n" +
            "Date: Mon, 02 Dec 2024 10:15:00 +0000\r\n" +
            "X-Message-Flag: Follow up\r\n" +
            "Reply-By: Fri, 06 Dec 2024 12:00:00 +0000\r\n" +
            "MIME-Version: 1.0\r\n" +
            "Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n" +
            "--b1\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<p>Here is the plan.</p>\r\n" +
            "--b1\r\nContent-Type: text/plain; name=\"notes.txt\"\r\nContent-Disposition: attachment; filename=\"notes.txt\"\r\n\r\nStep one.\r\n" +
            "--b1\r\nContent-Type: message/rfc822\r\nContent-Disposition: attachment; filename=\"earlier.eml\"\r\n\r\n" +
            "From: Dan <dan@example.com>\r\nSubject: Earlier note\r\n\r\nEarlier text.\r\n" +
            "--b1--\r\n";

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each instance gets a new log
        /// path.
        /// </summary>
        private readonly string m_logPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
        protected readonly TokkenHandler Tokens = new TokkenHandler("tenant", "client", "secret");
        protected readonly LogGenerator Logger;
        protected readonly ExecutionController Ctrl = new ExecutionController();
        protected readonly string User = NewUser();
        protected readonly MailOperations Mail;
        protected readonly ContactOprations Contacts;
        protected readonly CalendarOperations Calendar;

        /// <summary>
        /// Logger is set here because a field initializer cannot read the instance field m_logPath,
        /// and the operation classes need Logger, so they come after it.
        /// </summary>
        protected StandInTest()
        {
            Logger = new LogGenerator(m_logPath);
            Mail = new MailOperations(Tokens, Logger, Ctrl);
            Contacts = new ContactOprations(Tokens, Logger, Ctrl);
            Calendar = new CalendarOperations(Tokens, Logger, Ctrl);
        }

        protected static string NewUser() => Guid.NewGuid().ToString("N") + "@contoso.test";

        /// <summary>
        /// Empty when nothing has been logged yet and the file doesn't exist.
        /// </summary>
        protected string Log => File.Exists(m_logPath) ? File.ReadAllText(m_logPath) : string.Empty;

        protected MapiMessage Sample()
        {
            string error = string.Empty;
            // The error text is passed by ref and then ignored.
            return Mail.ConvertMimeToMapi(Encoding.UTF8.GetBytes(SampleMime), ref error);
        }
    }
}
