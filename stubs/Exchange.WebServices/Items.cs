// Stand-in for the EWS managed client library's folder, item and attachment types: only the
// members that MOCommunicator calls, written from those calls. Saving writes a copy into the
// in-memory store; binding and finding read copies back with only the requested properties loaded.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum BasePropertySet { IdOnly, FirstClassProperties }

    public enum BodyType { HTML, Text }

    public enum Importance { Low, Normal, High }

    public enum Sensitivity { Normal, Personal, Private, Confidential }

    public enum LegacyFreeBusyStatus { Free, Tentative, Busy, OOF }

    public enum SendInvitationsMode { SendToNone }

    public class PropertyDefinition
    {
        internal string Name { get; }

        internal PropertyDefinition(string name)
        {
            Name = name;
        }
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition Subject = new PropertyDefinition("Subject");
        public static readonly PropertyDefinition MimeContent = new PropertyDefinition("MimeContent");
    }

    public class PropertySet
    {
        internal BasePropertySet BasePropertySet { get; }
        internal PropertyDefinition[] AdditionalProperties { get; }
        /// <summary>
        /// The stub ignores RequestedBodyType and returns Body exactly as it was saved. EWS
        /// converts the body to HTML or text as requested.
        /// </summary>
        public BodyType RequestedBodyType { get; set; }

        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinition[] additionalProperties)
        {
            BasePropertySet = basePropertySet;
            AdditionalProperties = additionalProperties;
        }
    }

    public class ItemId
    {
        public string UniqueId { get; }

        public ItemId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public override string ToString() => UniqueId;
    }

    public class MessageBody
    {
        public string Text { get; }

        public MessageBody(string text)
        {
            Text = text;
        }

        public override string ToString() => Text;
    }

    public class MimeContent
    {
        public string CharacterSet { get; }
        public byte[] Content { get; }

        public MimeContent(string characterSet, byte[] content)
        {
            CharacterSet = characterSet;
            Content = content;
        }
    }

    /// <summary>
    /// This Recurrence is empty. In EWS, Recurrence is abstract, with one subclass for each
    /// pattern.
    /// </summary>
    public class Recurrence { }

    public class Attendee
    {
        public string Address { get; }

        public Attendee(string smtpAddress)
        {
            Address = smtpAddress;
        }
    }

    public class AttendeeCollection : List<Attendee>
    {
        public AttendeeCollection() { }

        internal AttendeeCollection(IEnumerable<Attendee> attendees) : base(attendees) { }
    }

    public class StringList : List<string>
    {
        public StringList() { }

        internal StringList(IEnumerable<string> values) : base(values) { }
    }

    public abstract class Attachment
    {
        public string Id { get; internal set; }
        public string Name { get; set; }

        /// <summary>
        /// Fetches the attachment's content from the store by its id: a file's bytes, or an
        /// attached item's MIME content.
        /// </summary>
        public void Load(params PropertyDefinition[] additionalProperties)
        {
            // This stub ignores additionalProperties. It always fills an attached item as a new
            // EmailMessage holding only MIME content marked UTF-8, whatever kind of item was
            // attached. EWS returns the attached item itself, with the properties that were asked
            // for.
            byte[] content = MailboxStore.FindAttachment(Id);
            if (this is FileAttachment file)
                file.Content = content;
            else if (this is ItemAttachment item)
                item.Item = new EmailMessage { MimeContent = new MimeContent("UTF-8", content) };
        }
    }

    public class FileAttachment : Attachment
    {
        public byte[] Content { get; internal set; }
    }

    public class ItemAttachment : Attachment
    {
        public Item Item { get; internal set; }
    }

    public class ItemAttachment<TItem> : ItemAttachment where TItem : Item
    {
        public new TItem Item => (TItem)base.Item;
    }

    public class AttachmentCollection : List<Attachment>
    {
        public FileAttachment AddFileAttachment(string name, byte[] content)
        {
            var attachment = new FileAttachment { Name = name, Content = content };
            Add(attachment);
            return attachment;
        }

        public ItemAttachment<TItem> AddItemAttachment<TItem>() where TItem : Item, new()
        {
            var attachment = new ItemAttachment<TItem>();
            ((ItemAttachment)attachment).Item = new TItem();
            Add(attachment);
            return attachment;
        }
    }

    public class Folder
    {
        private readonly ExchangeService m_service;

        public string DisplayName { get; set; }
        public string FolderClass { get; set; }
        public FolderId Id { get; internal set; }

        public Folder(ExchangeService service)
        {
            m_service = service;
        }

        /// <summary>
        /// Creates the folder under the parent; a name already used there is refused.
        /// </summary>
        public void Save(FolderId parentFolderId)
        {
            lock (MailboxStore.Sync)
            {
                var parent = parentFolderId.Resolve(m_service);
                if (parent.Children.Any(f => string.Equals(f.DisplayName, DisplayName, StringComparison.OrdinalIgnoreCase)))
                    throw new ServiceResponseException("A folder with the specified name already exists.");
                var folder = MailboxStore.Add(new MailboxStore.StoreFolder { DisplayName = DisplayName, FolderClass = FolderClass });
                parent.Children.Add(folder);
                Id = new FolderId(folder.Id);
            }
        }
    }

    /// <summary>
    /// An item's properties, kept by name. A new item has every property loaded; one read from the
    /// store has only those asked for, and reading another throws ServiceObjectPropertyException.
    /// </summary>
    public class Item
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        private readonly HashSet<string> m_loaded;
        internal ExchangeService Service { get; }

        internal Item(ExchangeService service, HashSet<string> loaded)
        {
            Service = service;
            m_loaded = loaded;
        }

        public ItemId Id { get => (ItemId)m_values.GetValueOrDefault(nameof(Id)); internal set => m_values[nameof(Id)] = value; }

        public string Subject { get => Get<string>(); set => Set(value); }
        public MimeContent MimeContent { get => Get<MimeContent>(); set => Set(value); }

        protected T Get<T>([CallerMemberName] string name = null)
        {
            if (m_loaded != null && !m_loaded.Contains(name))
                throw new ServiceObjectPropertyException(name);
            return m_values.TryGetValue(name, out var value) ? (T)value : default(T);
        }

        protected void Set(object value, [CallerMemberName] string name = null)
        {
            m_values[name] = value;
            m_loaded?.Add(name);
        }

        /// <summary>
        /// A copy of the loaded values, with collections copied and file contents put in the store.
        /// </summary>
        internal Dictionary<string, object> ToRecord()
        {
            return m_values.ToDictionary(pair => pair.Key, pair => Copy(pair.Value, true));
        }

        internal void Load(Dictionary<string, object> record)
        {
            foreach (var pair in record)
                m_values[pair.Key] = Copy(pair.Value, false);
        }

        private static object Copy(object value, bool storeContents)
        {
            switch (value)
            {
                case AttendeeCollection attendees:
                    return new AttendeeCollection(attendees);
                case StringList strings:
                    return new StringList(strings);
                case AttachmentCollection attachments:
                    var copy = new AttachmentCollection();
                    foreach (var att in attachments)
                    {
                        byte[] content = (att as FileAttachment)?.Content ?? (att as ItemAttachment)?.Item?.MimeContent?.Content ?? Array.Empty<byte>();
                        Attachment stored = att is ItemAttachment ? new ItemAttachment() : new FileAttachment();
                        stored.Name = att.Name;
                        stored.Id = storeContents ? MailboxStore.AddAttachment(content) : att.Id;
                        copy.Add(stored);
                    }
                    return copy;
                default:
                    return value;
            }
        }
    }

    public class EmailMessage : Item
    {
        /// <summary>
        /// EWS's EmailMessage has no parameterless constructor: it takes the ExchangeService. This
        /// one has no service, and every property is readable.
        /// </summary>
        public EmailMessage() : base(null, null) { }
    }

    public class Appointment : Item
    {
        public Appointment(ExchangeService service) : this(service, null)
        {
            Importance = Importance.Normal;
            Sensitivity = Sensitivity.Normal;
            LegacyFreeBusyStatus = LegacyFreeBusyStatus.Busy;
            ReminderMinutesBeforeStart = 15;
            RequiredAttendees = new AttendeeCollection();
            OptionalAttendees = new AttendeeCollection();
            Categories = new StringList();
            Attachments = new AttachmentCollection();
        }

        private Appointment(ExchangeService service, HashSet<string> loaded) : base(service, loaded) { }

        public MessageBody Body { get => Get<MessageBody>(); set => Set(value); }
        public Importance Importance { get => Get<Importance>(); set => Set(value); }
        public Sensitivity Sensitivity { get => Get<Sensitivity>(); set => Set(value); }
        public bool IsAllDayEvent { get => Get<bool>(); set => Set(value); }
        public string Location { get => Get<string>(); set => Set(value); }
        public DateTime Start { get => Get<DateTime>(); set => Set(value); }
        public DateTime End { get => Get<DateTime>(); set => Set(value); }
        public bool IsReminderSet { get => Get<bool>(); set => Set(value); }
        public int ReminderMinutesBeforeStart { get => Get<int>(); set => Set(value); }
        public LegacyFreeBusyStatus LegacyFreeBusyStatus { get => Get<LegacyFreeBusyStatus>(); set => Set(value); }
        public TimeZoneInfo StartTimeZone { get => Get<TimeZoneInfo>(); set => Set(value); }
        public TimeZoneInfo EndTimeZone { get => Get<TimeZoneInfo>(); set => Set(value); }
        public Recurrence Recurrence { get => Get<Recurrence>(); set => Set(value); }
        public AttendeeCollection RequiredAttendees { get => Get<AttendeeCollection>(); private set => Set(value); }
        public AttendeeCollection OptionalAttendees { get => Get<AttendeeCollection>(); private set => Set(value); }
        public StringList Categories { get => Get<StringList>(); private set => Set(value); }
        public AttachmentCollection Attachments { get => Get<AttachmentCollection>(); private set => Set(value); }

        /// <summary>
        /// Reads the item back from the store; an unknown id is refused.
        /// </summary>
        public static Appointment Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            lock (MailboxStore.Sync)
                return FromRecord(service, MailboxStore.FindItem(id?.UniqueId), propertySet);
        }

        internal static Appointment FromRecord(ExchangeService service, Dictionary<string, object> record, PropertySet propertySet)
        {
            HashSet<string> loaded = null;
            // Any base set other than IdOnly, or no property set at all, leaves every stored
            // property readable, MimeContent included. In EWS, FirstClassProperties does not load
            // MimeContent, so reading it throws unless it was asked for.
            if (propertySet?.BasePropertySet == BasePropertySet.IdOnly)
                loaded = new HashSet<string>(propertySet.AdditionalProperties.Select(p => p.Name));
            var appointment = new Appointment(service, loaded);
            appointment.Load(record);
            return appointment;
        }

        /// <summary>
        /// Stores a copy of the appointment in the folder and gives it its new id.
        /// </summary>
        public void Save(FolderId parentFolderId, SendInvitationsMode sendInvitationsMode)
        {
            // Saving the same appointment again stores a further copy under a new id. EWS refuses
            // Save on an item that already has an id.
            lock (MailboxStore.Sync)
                Id = new ItemId(MailboxStore.AddItem(parentFolderId.Resolve(Service), ToRecord()));
        }
    }
}
