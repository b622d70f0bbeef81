using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace CommonAPI
{
    /// <summary>
    /// Appends one time-stamped line per call to the log file; callers on several threads share
    /// one instance.
    /// </summary>
    public class LogGenerator
    {
        private readonly string m_logFilePath;
        private readonly object m_lock = new object();

        public LogGenerator(string logFilePath)
        {
            m_logFilePath = logFilePath;
        }

        public void WriteLog(string message)
        {
            lock (m_lock)
            {
                File.AppendAllText(m_logFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
    }

    /// <summary>
    /// The folder calls that the mail, contact and calendar destinations share.
    /// </summary>
    public interface IDestinationProvider
    {
        List<MailFolder> GetFolders(ref string error, string userId, string folderId);
        string CreateFolder(string displayName, string parentFolderId, string userId, ref string error);
    }

    public interface IMailDestination
    {
        void SetUser(UserContext user);
    }

    public interface IContactDestination { }

    public interface ICalendarDestination { }

    public class MailFolder
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        [JsonProperty("parentFolderId")]
        public string ParentId { get; set; }
        public string FolderType { get; set; }
    }

    /// <summary>
    /// The pair of mailboxes that one migration job moves between.
    /// </summary>
    public class UserContext
    {
        public MigrationUser User { get; set; }
    }

    public class MigrationUser
    {
        public UserInfo SourceUser { get; set; }
        public UserInfo DestinationUser { get; set; }
    }

    public class UserInfo
    {
        public string UserId { get; set; }
    }
}
