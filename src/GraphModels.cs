/*
 * Holds the JSON shapes of Microsoft Graph messages, mail and contact folders, contacts and paged
 * listings, plus the result types that the mail operations return. Lower-case property names
 * serialize under their own names in both Newtonsoft.Json and System.Text.Json, so they match
 * Graph's field names without attributes. Names that cannot be C# identifiers, or that are written
 * in C# casing, carry attributes for both serializers. Each listing response keeps Graph's
 * @odata.nextLink, and a caller pages by requesting that link until it is null.
 */
using System;
using System.Collections.Generic;
using CommonAPI;
using Newtonsoft.Json;
using StjIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;
using StjName = System.Text.Json.Serialization.JsonPropertyNameAttribute;

namespace MOCommunicator
{
    // Microsoft Graph's message, folder and contact shapes, with Graph's JSON names for
    // Newtonsoft.Json and System.Text.Json alike.

    public class GraphMessage
    {
        /// <summary>
        /// Graph's message id, which Graph uses to address the message in later requests.
        /// </summary>
        public string id { get; set; }
        public string subject { get; set; }
        public DateTime? sentDateTime { get; set; }
        public DateTime? receivedDateTime { get; set; }
        /// <summary>
        /// Graph has both from and sender; they differ when one mailbox sends on behalf of another.
        /// </summary>
        public Recipient from { get; set; }
        public Recipient sender { get; set; }
        /// <summary>
        /// Graph's contentType for a body is "text" or "html", and content holds the body in that
        /// form.
        /// </summary>
        public ItemBody body { get; set; }
        public List<Recipient> toRecipients { get; set; }
        public List<Recipient> ccRecipients { get; set; }
        public List<Recipient> bccRecipients { get; set; }
        /// <summary>
        /// Graph's flagStatus takes "notFlagged", "flagged" or "complete"; dueDateTime applies to a
        /// flagged message.
        /// </summary>
        public Flag flag { get; set; }
        public List<Attachment> attachments { get; set; }
        public List<SingleValueExtendedProperty> singleValueExtendedProperties { get; set; }

        /// <summary>
        /// Both serializers skip this property, so it carries a per-message failure reason in
        /// memory and never reaches Graph or comes back from it.
        /// </summary>
        [JsonIgnore, StjIgnore]
        public string ErrorForThisMessage { get; set; }
    }

    public class Recipient
    {
        public EmailAddress emailAddress { get; set; }
    }

    public class EmailAddress
    {
        public string name { get; set; }
        public string address { get; set; }
    }

    public class ItemBody
    {
        public string contentType { get; set; }
        public string content { get; set; }
    }

    public class Flag
    {
        public string flagStatus { get; set; }
        public DateTimeTimeZone dueDateTime { get; set; }
    }

    /// <summary>
    /// Graph's date-time pairs keep the local time text and the time zone name apart, rather than
    /// as one offset value.
    /// </summary>
    public class DateTimeTimeZone
    {
        [JsonProperty("@odata.type"), StjName("@odata.type")]
        public string ODataType { get; set; }
        public string dateTime { get; set; }
        public string timeZone { get; set; }
    }

    public class Attachment
    {
        [JsonProperty("@odata.type"), StjName("@odata.type")]
        public string ODataType { get; set; } = "#microsoft.graph.fileAttachment";
        public string name { get; set; }
        /// <summary>
        /// Graph carries a file attachment's bytes as a base64 string.
        /// </summary>
        public string contentBytes { get; set; }
    }

    public class SingleValueExtendedProperty
    {
        public string id { get; set; }
        public string value { get; set; }
    }

    public class GraphMailFolderResponse
    {
        public List<MailFolder> value { get; set; }
        /// <summary>
        /// The URL of the next page, or null on the last page.
        /// </summary>
        [JsonProperty("@odata.nextLink"), StjName("@odata.nextLink")]
        public string NextLink { get; set; }
    }

    public class GraphContactFolder
    {
        public string id { get; set; }
        public string displayName { get; set; }
    }

    public class GraphContactFolderResponse
    {
        public List<GraphContactFolder> value { get; set; }
        [JsonProperty("@odata.nextLink"), StjName("@odata.nextLink")]
        public string NextLink { get; set; }
    }

    public class GraphContactResponse
    {
        public List<Contact> value { get; set; }
        [JsonProperty("@odata.nextLink"), StjName("@odata.nextLink")]
        public string NextLink { get; set; }
    }

    /// <summary>
    /// Id and ODataEtag use C# names with attributes. Every other property relies on its lower-case
    /// name matching Graph's.
    /// </summary>
    public class Contact
    {
        [JsonProperty("id"), StjName("id")]
        public string Id { get; set; }
        [JsonProperty("@odata.etag"), StjName("@odata.etag")]
        public string ODataEtag { get; set; }
        public string changeKey { get; set; }
        public DateTime? createdDateTime { get; set; }
        public DateTime? lastModifiedDateTime { get; set; }
        public string parentFolderId { get; set; }
        public string displayName { get; set; }
        public string givenName { get; set; }
        public string middleName { get; set; }
        public string surname { get; set; }
        public string nickName { get; set; }
        public string title { get; set; }
        public string jobTitle { get; set; }
        public string companyName { get; set; }
        public string department { get; set; }
        public string mobilePhone { get; set; }
        public List<string> businessPhones { get; set; }
        public EmailAddress primaryEmailAddress { get; set; }
        public EmailAddress secondaryEmailAddress { get; set; }
        public EmailAddress tertiaryEmailAddress { get; set; }
        public string gender { get; set; }
        /// <summary>
        /// Graph gives a contact's email addresses as this list.
        /// </summary>
        public List<TypedEmailAddress> emailAddresses { get; set; }
        public List<Phone> phones { get; set; }
        public List<PhysicalAddress> postalAddresses { get; set; }
        public List<string> imAddresses { get; set; }
        public List<Website> websites { get; set; }
        public List<string> children { get; set; }
        public List<string> categories { get; set; }
        /// <summary>
        /// Graph takes personal notes as plain text; ContactTextHelper.StripToPlainText turns RTF
        /// or HTML notes into that form.
        /// </summary>
        public string personalNotes { get; set; }
    }

    public class TypedEmailAddress
    {
        public string address { get; set; }
        public string name { get; set; }
        public string type { get; set; }
    }

    public class Phone
    {
        /// <summary>
        /// The attributes map C# casing to Graph's lower-case number and type.
        /// </summary>
        [JsonProperty("number"), StjName("number")]
        public string Number { get; set; }
        [JsonProperty("type"), StjName("type")]
        public string Type { get; set; }
    }

    public class PhysicalAddress
    {
        public string type { get; set; }
        public string street { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string postalCode { get; set; }
        public string countryOrRegion { get; set; }
    }

    public class Website
    {
        public string type { get; set; }
        public string address { get; set; }
        public string displayName { get; set; }
    }

    /// <summary>
    /// One listed message: its id, which GetMimeContent takes, and its creation time.
    /// </summary>
    public class MailMessageInfo
    {
        public string MessageId { get; set; }
        public DateTime CreatedDateTime { get; set; }
    }

    /// <summary>
    /// When IsSuccess is false, ErrorMessage and possibly Exception describe the failure, and Data
    /// may be null.
    /// </summary>
    public class MessageOperationResult
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public Exception Exception { get; set; }
        public List<MailMessageInfo> Data { get; set; }
    }

    /// <summary>
    /// MimeBytes holds the raw message, which MailOperations.ConvertMimeToMapi reads back. It may
    /// be null when the download failed.
    /// </summary>
    public class MimeOperationResult
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public Exception Exception { get; set; }
        public byte[] MimeBytes { get; set; }
    }

    public class FolderInfo
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }
}
