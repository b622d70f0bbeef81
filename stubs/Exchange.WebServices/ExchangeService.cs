// Stand-in for the EWS managed client library (Microsoft.Exchange.WebServices.Data) and for
// Exchange itself: only the members that MOCommunicator calls, written from those calls. Every
// ExchangeService acts on one store of mailboxes kept in memory for the life of the process.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ConnectingIdType { SmtpAddress }

    public enum WellKnownFolderName { Calendar }

    public enum FolderTraversal { Shallow }

    public class OAuthCredentials
    {
        public string Token { get; }

        public OAuthCredentials(string token)
        {
            Token = token;
        }
    }

    public class ImpersonatedUserId
    {
        public ConnectingIdType IdType { get; }
        public string Id { get; }

        public ImpersonatedUserId(ConnectingIdType idType, string id)
        {
            IdType = idType;
            Id = id;
        }
    }

    public class Mailbox
    {
        public string Address { get; }

        public Mailbox(string address)
        {
            Address = address;
        }
    }

    /// <summary>
    /// The server's answer to a request it refused.
    /// </summary>
    public class ServiceResponseException : Exception
    {
        public ServiceResponseException(string message) : base(message) { }
    }

    /// <summary>
    /// Reading a property that the request did not load.
    /// </summary>
    public class ServiceObjectPropertyException : Exception
    {
        public ServiceObjectPropertyException(string name)
            : base("This property was requested, but it wasn't returned by the server. Property: " + name) { }
    }

    public class FolderId
    {
        private readonly WellKnownFolderName? m_wellKnown;
        private readonly Mailbox m_mailbox;

        public string UniqueId { get; }

        public FolderId(WellKnownFolderName name) { m_wellKnown = name; }

        public FolderId(WellKnownFolderName name, Mailbox mailbox) { m_wellKnown = name; m_mailbox = mailbox; }

        public FolderId(string uniqueId) { UniqueId = uniqueId; }

        public override string ToString() => UniqueId ?? (m_mailbox == null ? m_wellKnown.ToString() : m_wellKnown + " (" + m_mailbox.Address + ")");

        /// <summary>
        /// A well-known folder belongs to the given mailbox, else to the impersonated user.
        /// </summary>
        internal MailboxStore.StoreFolder Resolve(ExchangeService service)
        {
            if (UniqueId != null)
                return MailboxStore.FindFolder(UniqueId);
            string smtp = m_mailbox?.Address ?? service?.ImpersonatedUserId?.Id;
            if (string.IsNullOrEmpty(smtp))
                throw new ServiceResponseException("The specified folder could not be found in the store.");
            return MailboxStore.Calendar(smtp);
        }
    }

    public class FolderView
    {
        public int PageSize { get; }
        public int Offset { get; }
        public FolderTraversal Traversal { get; set; }

        public FolderView(int pageSize, int offset)
        {
            PageSize = pageSize;
            Offset = offset;
        }
    }

    public class ItemView
    {
        public int PageSize { get; }
        public int Offset { get; }
        public PropertySet PropertySet { get; set; }

        public ItemView(int pageSize, int offset)
        {
            PageSize = pageSize;
            Offset = offset;
        }
    }

    public class FindFoldersResults
    {
        public List<Folder> Folders { get; } = new List<Folder>();
        public bool MoreAvailable { get; internal set; }
        public int? NextPageOffset { get; internal set; }
    }

    public class FindItemsResults<T>
    {
        public List<T> Items { get; } = new List<T>();
        public bool MoreAvailable { get; internal set; }
        public int? NextPageOffset { get; internal set; }
    }

    public class ExchangeService
    {
        /// <summary>
        /// The stub never reads Url or Credentials and never makes a network call. The real
        /// ExchangeService sends each request to Url with these credentials, so a wrong address or
        /// a rejected token fails there but goes unnoticed here.
        /// </summary>
        public Uri Url { get; set; }
        public OAuthCredentials Credentials { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        /// <summary>
        /// The direct child folders, in the order they were made, one page at a time.
        /// </summary>
        public FindFoldersResults FindFolders(FolderId parentId, FolderView view)
        {
            lock (MailboxStore.Sync)
            {
                var children = parentId.Resolve(this).Children;
                var results = new FindFoldersResults();
                foreach (var child in children.Skip(view.Offset).Take(view.PageSize))
                    results.Folders.Add(new Folder(this) { DisplayName = child.DisplayName, FolderClass = child.FolderClass, Id = new FolderId(child.Id) });
                results.MoreAvailable = view.Offset + results.Folders.Count < children.Count;
                results.NextPageOffset = results.MoreAvailable ? view.Offset + results.Folders.Count : null;
                return results;
            }
        }

        /// <summary>
        /// The folder's items in the order saved, one page at a time, with only the view's
        /// properties loaded.
        /// </summary>
        public FindItemsResults<Item> FindItems(FolderId folderId, ItemView view)
        {
            lock (MailboxStore.Sync)
            {
                var items = folderId.Resolve(this).Items;
                var results = new FindItemsResults<Item>();
                foreach (var record in items.Skip(view.Offset).Take(view.PageSize))
                    results.Items.Add(Appointment.FromRecord(this, record, view.PropertySet));
                results.MoreAvailable = view.Offset + results.Items.Count < items.Count;
                results.NextPageOffset = results.MoreAvailable ? view.Offset + results.Items.Count : null;
                return results;
            }
        }
    }

    /// <summary>
    /// The mailboxes kept in memory: one per SMTP address, each made on first use with its
    /// Calendar folder. Folders, items and attachment contents are found by id across all of them.
    /// </summary>
    internal static class MailboxStore
    {
        internal class StoreFolder
        {
            public string Id = Guid.NewGuid().ToString("N");
            public string DisplayName;
            public string FolderClass;
            public List<StoreFolder> Children = new List<StoreFolder>();
            public List<Dictionary<string, object>> Items = new List<Dictionary<string, object>>();
        }

        internal static readonly object Sync = new object();
        private static readonly Dictionary<string, StoreFolder> s_calendars = new Dictionary<string, StoreFolder>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, StoreFolder> s_folders = new Dictionary<string, StoreFolder>();
        private static readonly Dictionary<string, Dictionary<string, object>> s_items = new Dictionary<string, Dictionary<string, object>>();
        private static readonly Dictionary<string, byte[]> s_attachments = new Dictionary<string, byte[]>();

        internal static StoreFolder Calendar(string smtp)
        {
            lock (Sync)
            {
                // Any address gets a new, empty calendar on first use, whereas Exchange refuses to
                // act for a mailbox that does not exist.
                if (!s_calendars.TryGetValue(smtp, out var calendar))
                    s_calendars[smtp] = calendar = Add(new StoreFolder { DisplayName = "Calendar", FolderClass = "IPF.Appointment" });
                return calendar;
            }
        }

        internal static StoreFolder FindFolder(string id)
        {
            lock (Sync)
            {
                if (!s_folders.TryGetValue(id, out var folder))
                    throw new ServiceResponseException("The specified folder could not be found in the store.");
                return folder;
            }
        }

        internal static StoreFolder Add(StoreFolder folder)
        {
            lock (Sync)
                return s_folders[folder.Id] = folder;
        }

        internal static string AddItem(StoreFolder folder, Dictionary<string, object> record)
        {
            lock (Sync)
            {
                string id = Guid.NewGuid().ToString("N");
                record["Id"] = new ItemId(id);
                folder.Items.Add(record);
                s_items[id] = record;
                return id;
            }
        }

        internal static Dictionary<string, object> FindItem(string id)
        {
            lock (Sync)
            {
                if (id == null || !s_items.TryGetValue(id, out var record))
                    throw new ServiceResponseException("The specified object was not found in the store.");
                return record;
            }
        }

        internal static string AddAttachment(byte[] content)
        {
            lock (Sync)
            {
                string id = Guid.NewGuid().ToString("N");
                s_attachments[id] = content;
                return id;
            }
        }

        internal static byte[] FindAttachment(string id)
        {
            lock (Sync)
            {
                if (id == null || !s_attachments.TryGetValue(id, out var content))
                    throw new ServiceResponseException("The specified object was not found in the store.");
                return content;
            }
        }
    }
}
