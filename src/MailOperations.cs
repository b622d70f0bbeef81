/*
 * Converts mail between RFC-822 MIME bytes, Aspose MapiMessage objects and Microsoft Graph message
 * payloads, and calls the Graph REST API to create messages and folders, list folders and message
 * ids, and download a message's MIME content. The upload path runs UploadMapiMail →
 * ConvertMapiToGraphMessage (with MapRecipients, BuildFlag and BuildAttachments) →
 * CreateMail(GraphMessage), which tidies the model, serialises it and posts it. A second path
 * builds a JSON string with ConvertMapiMsgToJson and posts it through CreateMail(string). Each
 * Graph call asks the shared token handler for a token inside a lambda given to
 * RetryHelper.ExecuteWithRetry, except CreateFolder, which runs its own three-attempt loop. Nearly
 * every public method catches exceptions and reports failure through a ref error string, a null,
 * empty or false result, and the shared logger.
 */
using MOCommunicator;
using Aspose.Email.Mapi;
using CommonAPI;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Method = RestSharp.Method;

namespace MOCommunicator
{
    /// <summary>
    /// The token handler, logger and execution controller given to the constructor are shared by
    /// every call; the controller is only passed on to RetryHelper and ConnectivityGuard.
    /// </summary>
    public class MailOperations : IMailDestination, IDestinationProvider
    {
        /// <summary>
        /// Asked for a token inside each request attempt rather than once per method, so every
        /// attempt sends whatever token the handler returns at that moment.
        /// </summary>
        TokkenHandler m_objTokenHandler;
        LogGenerator m_objLogger;
        /// <summary>
        /// Passed unchanged to RetryHelper.ExecuteWithRetry and
        /// ConnectivityGuard.WaitUntilInternetAvailable on every call that makes a request.
        /// </summary>
        LocalOprations.PstToO365.ExecutionController m_ctrl;

        /// <summary>
        /// Filled only by SetUser, from the source and destination users of the context.
        /// </summary>
        private string _sourceUserId;
        private string _targetUserId;

        /// <summary>
        /// Reads user.User.SourceUser.UserId and user.User.DestinationUser.UserId with no null
        /// checks, so a null at any level throws NullReferenceException out of this method.
        /// </summary>
        public void SetUser(UserContext user)
        {
            _sourceUserId = user.User.SourceUser.UserId;
            _targetUserId = user.User.DestinationUser.UserId;
        }

        /// <summary>
        /// The logger may be null because every log call uses ?.; the token handler is dereferenced
        /// directly, so a null one makes each request method fail through its catch.
        /// </summary>
        public MailOperations(TokkenHandler objTokenHandler, LogGenerator objLogger, LocalOprations.PstToO365.ExecutionController ctrl)
        {
            m_objTokenHandler = objTokenHandler;
            m_objLogger = objLogger;
            m_ctrl = ctrl;
        }

        /// <summary>
        /// Convert MIME (RFC-822) bytes → MapiMessage
        /// </summary>
        public Aspose.Email.Mapi.MapiMessage ConvertMimeToMapi(byte[] mimeBytes, ref string error)
        {
            // On any failure the full exception text, stack trace included, goes into error and
            // null is returned, so callers must test the result for null; null mimeBytes makes the
            // MemoryStream constructor throw and ends up here as well.
            try
            {
                using var ms = new MemoryStream(mimeBytes);

                Aspose.Email.MailMessage mime = Aspose.Email.MailMessage.Load(ms);

                // The MAPI message is built from the parsed MailMessage, so headers, body and
                // attachments come from Aspose's MIME parse.
                return MapiMessage.FromMailMessage(mime);
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                return null;
            }
        }

        //functions for creating json

        public GraphMessage ConvertMapiToGraphMessage(MapiMessage mapi, ref string error)
        {
            // The message is created before the try so that, on an exception, a partly filled
            // message is still returned with ErrorForThisMessage set; UploadMapiMail checks that
            // field, not error, to detect failure.
            GraphMessage message = new GraphMessage();
            try
            {
                message.subject = mapi.Subject ?? string.Empty;
                // DateTime.MinValue marks an unset MAPI time: an unset submit time gives a null
                // sentDateTime, and an unset delivery time falls back to sentDateTime, so both are
                // null only when both times are unset; CreateMail later fills those nulls.
                message.sentDateTime = mapi.ClientSubmitTime != DateTime.MinValue
                    ? mapi.ClientSubmitTime
                    : null;
                message.receivedDateTime = mapi.DeliveryTime != DateTime.MinValue
                    ? mapi.DeliveryTime
                    : message.sentDateTime;

                // from and sender are set only when an address or a name exists, and both point to
                // the same Recipient instance; a missing part becomes an empty string.
                if (!string.IsNullOrEmpty(mapi.SenderEmailAddress) || !string.IsNullOrEmpty(mapi.SenderName))
                {
                    var sender = new Recipient
                    {
                        emailAddress = new EmailAddress
                        {
                            address = mapi.SenderEmailAddress ?? string.Empty,
                            name = mapi.SenderName ?? string.Empty
                        }
                    };
                    message.from = sender;
                    message.sender = sender;
                }

                // A message counts as HTML when its body type is HTML or when any HTML body text
                // exists. Example: BodyType Text with BodyHtml "<p>x</p>" gives contentType "HTML"
                // and content "<p>x</p>"; BodyType Html with no BodyHtml falls back to the plain
                // Body, or to "" if that is null too.
                var isHtml = mapi.BodyType == BodyContentType.Html || !string.IsNullOrEmpty(mapi.BodyHtml);
                message.body = new ItemBody
                {
                    contentType = isHtml ? "HTML" : "Text",
                    content = isHtml
                                ? mapi.BodyHtml ?? mapi.Body ?? string.Empty
                                : mapi.Body ?? string.Empty
                };

                // MapRecipients never returns null, so each list is empty when the message has no
                // recipients of that type.
                message.toRecipients = MapRecipients(mapi, MapiRecipientType.MAPI_TO);
                message.ccRecipients = MapRecipients(mapi, MapiRecipientType.MAPI_CC);
                message.bccRecipients = MapRecipients(mapi, MapiRecipientType.MAPI_BCC);

                // Empty recipient lists become null so the serializer in CreateMail, which ignores
                // nulls, leaves those properties out of the JSON.
                if (message.toRecipients != null && message.toRecipients.Count == 0) message.toRecipients = null;
                if (message.ccRecipients != null && message.ccRecipients.Count == 0) message.ccRecipients = null;
                if (message.bccRecipients != null && message.bccRecipients.Count == 0) message.bccRecipients = null;

                // BuildFlag catches its own exceptions, so a bad flag property yields "notFlagged"
                // instead of failing the whole conversion.
                message.flag = BuildFlag(mapi);
                // Attachments that fail to convert are logged and left out by BuildAttachments
                // rather than failing the message.
                message.attachments = BuildAttachments(mapi);

                // An empty attachment list is nulled for the same reason as the recipient lists.
                if (message.attachments != null && message.attachments.Count == 0)
                    message.attachments = null;

            }
            catch (Exception ex)
            {
                // Only the exception message is kept here, unlike ConvertMimeToMapi, which stores
                // the full exception text.
                error = ex.Message;
                message.ErrorForThisMessage = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] ConvertMapiToGraphMessage failed. Error={ex}");
            }

            return message;
        }

        /// <summary>
        /// Keeps recipients of the requested type in their original order; a null Recipients
        /// collection gives an empty list, and a missing address or display name becomes an empty
        /// string rather than dropping the recipient.
        /// </summary>
        private List<Recipient> MapRecipients(MapiMessage mapi, MapiRecipientType type)
        {
            var list = new List<Recipient>();

            if (mapi.Recipients == null)
                return list;

            foreach (var recipient in mapi.Recipients)
            {
                if (recipient.RecipientType != type)
                    continue;

                list.Add(new Recipient
                {
                    emailAddress = new EmailAddress
                    {
                        address = recipient.EmailAddress ?? string.Empty,
                        name = recipient.DisplayName ?? string.Empty
                    }
                });
            }

            return list;
        }

        /// <summary>
        /// Maps the MAPI flag-status property to a Graph flag: 1 gives "complete", 2 gives
        /// "flagged", and any other value, including 0 when the property is absent, gives
        /// "notFlagged". Example: a stored value of 2 yields flagStatus "flagged".
        /// </summary>
        private Flag BuildFlag(MapiMessage mapi)
        {
            try
            {
                var flagProp = mapi.Properties[MapiPropertyTag.PR_FLAG_STATUS];
                // The long is cast to int; a missing property reads as 0 and so falls to
                // "notFlagged".
                int flagStatus = flagProp != null ? (int)flagProp.GetLong() : 0;


                string status =
                    flagStatus == 1 ? "complete" :
                    flagStatus == 2 ? "flagged" :
                    "notFlagged";

                var flag = new Flag { flagStatus = status };

                // The due date comes from the PR_REPLY_TIME property and is set only when that
                // property exists and holds a time other than DateTime.MinValue.
                var reminderProp = mapi.Properties[MapiPropertyTag.PR_REPLY_TIME];
                if (reminderProp != null)
                {
                    DateTime dueDateTime = reminderProp.GetDateTime();
                    if (dueDateTime != DateTime.MinValue)
                    {
                        // ToUniversalTime treats a value whose Kind is Unspecified as local time,
                        // and the "o" round-trip format then writes it with a trailing Z, which
                        // matches the "UTC" time zone sent beside it.
                        flag.dueDateTime = new DateTimeTimeZone
                        {
                            ODataType = "microsoft.graph.dateTimeTimeZone",
                            dateTime = dueDateTime.ToUniversalTime().ToString("o"),
                            timeZone = "UTC"
                        };
                    }
                }

                return flag;
            }
            catch
            {
                //return empty flag so that not flagged function can execute without any issues
                return new Flag { flagStatus = "notFlagged" };
            }
        }

        /// <summary>
        /// Converts each MAPI attachment on its own inside a try, so one bad attachment is logged
        /// and skipped while the others are still added; the result is never null, only empty.
        /// </summary>
        private List<Attachment> BuildAttachments(MapiMessage mapi)
        {
            var list = new List<Attachment>();

            if (mapi.Attachments == null || mapi.Attachments.Count == 0)
                return list;

            foreach (var att in mapi.Attachments)
            {
                try
                {
                    // Both conditions must hold, compared case-insensitively for the MIME tag; an
                    // attachment with ObjectData but a different MIME tag falls through to the
                    // binary-data path.
                    if (att.ObjectData != null &&
                        string.Equals(att.MimeTag, "message/rfc822", StringComparison.OrdinalIgnoreCase))
                    {
                        // The embedded message is re-saved as EML into memory, and those bytes,
                        // not the stored object data, are what gets base64-encoded.
                        var innerEml = att.ObjectData.ToMapiMessage();
                        using var ms = new MemoryStream();
                        innerEml.Save(ms, Aspose.Email.SaveOptions.DefaultEml);

                        // The name is taken as found and sanitised, so no ".eml" extension is
                        // added when the stored file name has none; "embedded.eml" is used only
                        // when both file names are empty.
                        string fileName = SanitiseName(
                            !string.IsNullOrEmpty(att.LongFileName) ? att.LongFileName
                            : !string.IsNullOrEmpty(att.FileName) ? att.FileName
                            : "embedded.eml");

                        list.Add(new Attachment
                        {
                            name = fileName,
                            contentBytes = Convert.ToBase64String(ms.ToArray())
                        });
                        continue;
                    }

                    // The empty-bytes check runs after the embedded-message check, so an embedded
                    // message whose data lives only in ObjectData is still kept.
                    if (att.BinaryData == null || att.BinaryData.Length == 0)
                    {
                        m_objLogger?.WriteLog($"[WARN] Skipping attachment with null/empty bytes. Name={att.LongFileName}");
                        continue;
                    }

                    // The long file name wins over the short one, and "attachment" is used when
                    // both are empty.
                    string fallbackName = SanitiseName(
                        !string.IsNullOrEmpty(att.LongFileName) ? att.LongFileName
                        : !string.IsNullOrEmpty(att.FileName) ? att.FileName
                        : "attachment");

                    // Only name and contentBytes are set, so no content type is sent for these
                    // attachments, unlike the attachment dictionaries built in
                    // ConvertMapiMsgToJson.
                    list.Add(new Attachment
                    {
                        name = fallbackName,
                        contentBytes = Convert.ToBase64String(att.BinaryData)
                    });
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, and the attachment is dropped from the
                    // list.
                    m_objLogger?.WriteLog($"[EXCEPTION] Failed to convert attachment. Name={att.LongFileName}, " +
                        $"Error={ex.Message}");
                }
            }

            return list;
        }

        /// <summary>
        /// Null or whitespace names become "attachment"; otherwise each character the platform
        /// forbids in file names is replaced by '_' and the length stays the same. Example on
        /// Windows: "Q1/Q2?.pdf" becomes "Q1_Q2_.pdf".
        /// </summary>
        private static string SanitiseName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "attachment";
            // The forbidden set comes from the runtime's platform, so the same name can be
            // sanitised differently on Windows and on Linux.
            var bad = System.IO.Path.GetInvalidFileNameChars();
            return new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray());
        }
        /// <summary>
        /// functions needed to convert mapi to Graph JSON
        /// </summary>
        //create json raw message
        public string ConvertMapiMsgToJson(MapiMessage mapi, ref string error)
        {
            // Builds the Graph JSON as a dictionary rather than through GraphMessage; on failure
            // it returns null and puts the exception message, with a method prefix, into error.
            try
            {
                // Times are formatted to whole seconds with a Z suffix, so they must already be in
                // UTC when formatted.
                // A missing delivery time becomes the current time, so every message gets a
                // sentDateTime.
                string sentDateUtc = (mapi.DeliveryTime != DateTime.MinValue
                ? mapi.DeliveryTime.ToUniversalTime()
                : DateTime.UtcNow).ToString("yyyy-MM-ddTHH:mm:ssZ");

                // Unlike ConvertMapiToGraphMessage, only the body type decides HTML here. Example:
                // BodyType Html with an empty BodyHtml and Body "hi" gives contentType "HTML" with
                // content "hi".
                var isHtml = mapi.BodyType == BodyContentType.Html;

                string bodyContent = !isHtml ?
                        mapi.Body ?? string.Empty
                    : string.IsNullOrEmpty(mapi.BodyHtml)
                        ? mapi.Body ?? string.Empty
                        : mapi.BodyHtml;

                // The keys match Graph message property names. from and sender are always present,
                // even with an empty name and address, and the recipient arrays are always
                // present, possibly empty, because GetRecipientsDict never returns null and
                // NullValueHandling.Ignore drops only nulls.
                Dictionary<string, object> graphMessage = new Dictionary<string, object>
                {
                    ["subject"] = mapi.Subject ?? string.Empty,

                    ["body"] = new
                    {
                        contentType = isHtml ? "HTML" : "Text",
                        content = bodyContent
                    },

                    ["from"] = CreateEmailAddressDict(mapi.SenderName, mapi.SenderEmailAddress),
                    ["sender"] = CreateEmailAddressDict(mapi.SenderName, mapi.SenderEmailAddress),

                    ["toRecipients"] = GetRecipientsDict(mapi, MapiRecipientType.MAPI_TO),
                    ["ccRecipients"] = GetRecipientsDict(mapi, MapiRecipientType.MAPI_CC),
                    ["bccRecipients"] = GetRecipientsDict(mapi, MapiRecipientType.MAPI_BCC),

                    ["sentDateTime"] = sentDateUtc,

                    ["singleValueExtendedProperties"] = new[]
                {
                    new { id = "Integer 0x0E07", value = "4" },
                    new { id = "SystemTime 0x0039", value = sentDateUtc },
                    new { id = "SystemTime 0x0E06", value = sentDateUtc }
                }
                };

                // Categories are added only when at least one exists, so the key is absent
                // otherwise.
                if (mapi.Categories != null && mapi.Categories.Any())
                    graphMessage["categories"] = mapi.Categories.ToList();

                // Only attachments with non-null BinaryData are included, so embedded messages
                // held only in ObjectData are left out here, while zero-length data is kept. Names
                // use DisplayName without sanitising, and a missing MIME tag becomes
                // application/octet-stream.
                var attachments = mapi.Attachments?
                    .Where(a => a.BinaryData != null)
                    .Select(a => new Dictionary<string, object>
                    {
                        ["@odata.type"] = "#microsoft.graph.fileAttachment",
                        ["name"] = a.DisplayName ?? "attachment",
                        ["contentType"] = a.MimeTag ?? "application/octet-stream",
                        ["contentBytes"] = Convert.ToBase64String(a.BinaryData)
                    })
                    .ToList();

                // The key is added only for a non-empty list; a null Attachments collection leaves
                // attachments null and the key absent.
                if (attachments != null && attachments.Count > 0)
                    graphMessage["attachments"] = attachments;

                // Output is indented JSON with null values omitted.
                return JsonConvert.SerializeObject(graphMessage, Formatting.Indented,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        StringEscapeHandling = StringEscapeHandling.Default
                    });
            }
            catch (Exception ex)
            {
                error = "Exception in ConvertMapiMsgToJson: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Null name or address becomes an empty string, so the emailAddress object always has both
        /// keys.
        /// </summary>
        private Dictionary<string, object> CreateEmailAddressDict(string name, string email)
        {
            return new Dictionary<string, object>
            {
                ["emailAddress"] = new Dictionary<string, object>
                {
                    ["name"] = name ?? string.Empty,
                    ["address"] = email ?? string.Empty
                }
            };
        }

        /// <summary>
        /// A null Recipients collection yields an empty list instead of null, so the caller always
        /// gets an array to serialise.
        /// </summary>
        private List<Dictionary<string, object>> GetRecipientsDict(MapiMessage mapi, MapiRecipientType type)
        {
            return mapi.Recipients?
                .Where(r => r.RecipientType == type)
                .Select(r => new Dictionary<string, object>
                {
                    ["emailAddress"] = new Dictionary<string, object>
                    {
                        ["name"] = r.DisplayName ?? string.Empty,
                        ["address"] = r.EmailAddress ?? string.Empty
                    }
                })
                .ToList() ?? new List<Dictionary<string, object>>();
        }
        //raw mail message creation

        public string CreateMail(string jsonObj, string ParentFolderId, string UserId, ref string Error)
        {
            // Posts an already serialised JSON message into a folder and returns the new message
            // id, or null on any failure with the reason in Error.
            try
            {
                // UserId and ParentFolderId are inserted into the path as given.
                string endpoint = $"https://graph.microsoft.com/v1.0/users/{UserId}" +
                                  $"/mailFolders/{ParentFolderId}/messages";

                // One client serves every retry attempt and is disposed when the method returns.
                using var client = new RestClient(endpoint);
                string lamdaError = string.Empty;

                // The lambda builds a fresh request each time it runs, so headers and token are
                // never added twice to the same request.
                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    var request = new RestRequest("", Method.Post);

                    // lamdaError is reset on each attempt, so a token call that failed once does
                    // not fail every later attempt as well.
                    lamdaError = string.Empty;
                    string token = m_objTokenHandler.GetToken(ref lamdaError);
                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={UserId}, Error={lamdaError}");
                        // A token failure is turned into a synthetic 401 response whose Content is
                        // the token error, so it goes down the same path as an HTTP failure
                        // instead of throwing.
                        return new RestResponse
                        {
                            StatusCode = HttpStatusCode.Unauthorized,
                            Content = lamdaError
                        };
                    }

                    request.AddHeader("Authorization", $"Bearer {token}");
                    request.AddHeader("Accept", "application/json");
                    // The JSON string is sent as is, with a JSON content type.
                    request.AddStringBody(jsonObj, ContentType.Json);

                    // PayloadSize is the character count of the JSON string, not its byte count.
                    m_objLogger?.WriteLog($"[DEBUG] Sending mail create request. userId={UserId}, PayloadSize={jsonObj?.Length}");
                    return client.Execute(request);
                },
                ref Error,
                m_objLogger,m_ctrl
                );

                // lamdaError holds only the last attempt's token error; if the last attempt got a
                // token it is empty and this block is skipped.
                if (!string.IsNullOrEmpty(lamdaError))
                {
                    Error = lamdaError;
                    m_objLogger?.WriteLog($"[ERROR] Token error after retry. userId={UserId}, Error={lamdaError}");
                }

                // The created message id is read from the response JSON; it is null when the body
                // has no id field.
                if (response is not null && response.IsSuccessful)
                {
                    var jsonResponse = JsonConvert.DeserializeObject<dynamic>(response.Content);
                    string createdId = jsonResponse?.id;

                    m_objLogger?.WriteLog($"[SUCCESS] Mail created. userId={UserId}, messageId={createdId}");
                    return createdId;
                }

                // On failure the response body becomes Error; for a synthetic 401 from a token
                // failure that body is the token error text itself.
                Error = response?.Content ?? "Unknown error while creating mail.";
                m_objLogger?.WriteLog($"[ERROR] CreateMail failed. userId={UserId}, " +
                    $"Status={response?.StatusCode}, Error={Error}");
                return null;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] CreateMail threw exception. userId={UserId}, Error={ex}");
                return null;
            }
        }

        /// <summary>
        /// Creates a mail message directly from a pre-populated GraphMessage object.
        /// No internal conversion is performed — the caller owns the model.
        /// </summary>
        public bool CreateMail(GraphMessage graphMessage, string ParentFolderId, string UserId, ref string Error)
        {
            // The caller's object is changed in place: id cleared, empty lists nulled, missing
            // times filled and the extended properties replaced; the method returns true only when
            // a successful response arrives.
            bool success = false;
            try
            {
                // Graph API forbids setting id on POST
                graphMessage.id = null;

                // Clean attachments
                if (graphMessage.attachments != null)
                {
                    // An empty list is nulled so the serializer, which ignores nulls, leaves
                    // attachments out of the JSON.
                    if (graphMessage.attachments.Count == 0)
                    {
                        graphMessage.attachments = null;
                    }
                    else
                    {
                        try
                        {
                            // Only attachments whose contentBytes is null are removed; an empty
                            // string is kept and sent.
                            int removed = graphMessage.attachments.RemoveAll(a => a.contentBytes == null);
                            if (removed > 0)
                                m_objLogger?.WriteLog($"[WARN] Removed {removed} attachment(s) with null contentBytes. userId={UserId}");

                            if (graphMessage.attachments.Count == 0)
                                graphMessage.attachments = null;
                        }
                        catch (Exception attEx)
                        {
                            // If cleaning throws, the list is left as it stands and the upload
                            // still goes ahead.
                            m_objLogger?.WriteLog($"[WARN] Error cleaning attachments. userId={UserId}, Error={attEx.Message}");
                        }
                    }
                }

                // The same nulling of empty recipient lists as in ConvertMapiToGraphMessage,
                // repeated for callers that build the model themselves.
                if (graphMessage.toRecipients != null && graphMessage.toRecipients.Count == 0)
                    graphMessage.toRecipients = null;
                if (graphMessage.ccRecipients != null && graphMessage.ccRecipients.Count == 0)
                    graphMessage.ccRecipients = null;
                if (graphMessage.bccRecipients != null && graphMessage.bccRecipients.Count == 0)
                    graphMessage.bccRecipients = null;

                // A missing sent time becomes the current UTC time, so the extended properties
                // below always have a value.
                if (graphMessage.sentDateTime == null)
                {
                    graphMessage.sentDateTime = DateTime.UtcNow;
                    m_objLogger?.WriteLog($"[WARN] sentDateTime was null, defaulting to UtcNow. userId={UserId}");
                }
                // This runs after the sent time is filled, so receivedDateTime is never null
                // afterwards and the two .Value reads below cannot throw.
                if (graphMessage.receivedDateTime == null)
                {
                    graphMessage.receivedDateTime = graphMessage.sentDateTime;
                    m_objLogger?.WriteLog($"[WARN] receivedDateTime was null, defaulting to sentDateTime. userId={UserId}");
                }

                // Any extended properties already on the model are replaced by these three. The
                // times use the "o" format, which keeps seven fractional-second digits, while
                // ConvertMapiMsgToJson writes whole seconds; ToUniversalTime treats Unspecified
                // kinds as local.
                graphMessage.singleValueExtendedProperties = new List<SingleValueExtendedProperty>
                {
                    new SingleValueExtendedProperty
                    {
                        id    = "Integer 0x0E07",
                        value = "4"
                    },
                    new SingleValueExtendedProperty
                    {
                        id    = "SystemTime 0x0039",
                        value = graphMessage.sentDateTime.Value.ToUniversalTime().ToString("o")
                    },
                    new SingleValueExtendedProperty
                    {
                        id    = "SystemTime 0x0E06",
                        value = graphMessage.receivedDateTime.Value.ToUniversalTime().ToString("o")
                    }
                };

                // Nulls are ignored, so the cleared id and any nulled lists or fields do not
                // appear in the payload.
                string jsonObj = Newtonsoft.Json.JsonConvert.SerializeObject(
                                        graphMessage,
                                        Newtonsoft.Json.Formatting.Indented,
                                        new Newtonsoft.Json.JsonSerializerSettings
                                        {
                                            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                                            StringEscapeHandling = Newtonsoft.Json.StringEscapeHandling.Default
                                        });

                // The size is the character count of the serialised JSON.
                m_objLogger?.WriteLog($"[DEBUG] GraphMessage serialised. userId={UserId}, PayloadSize={jsonObj.Length} chars");

                string endpoint = $"https://graph.microsoft.com/v1.0/users/{UserId}/mailFolders/{ParentFolderId}/messages";

                // A four-minute timeout is set here, unlike the string overload, which uses the
                // client's default options; large attachment payloads are posted through this
                // client.
                using var client = new RestClient(
                    new RestClientOptions(endpoint)
                    {
                        Timeout = TimeSpan.FromMinutes(4)
                    });

                string lamdaError = string.Empty;

                // Same retry pattern as the string overload: a fresh request per attempt and a
                // synthetic 401 on token failure.
                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    var request = new RestRequest("", RestSharp.Method.Post);
                    lamdaError = string.Empty;
                    string token = m_objTokenHandler.GetToken(ref lamdaError);
                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={UserId}, Error={lamdaError}");
                        return new RestResponse
                        {
                            StatusCode = HttpStatusCode.Unauthorized,
                            Content = lamdaError
                        };
                    }

                    request.AddHeader("Authorization", $"Bearer {token}");
                    request.AddHeader("Accept", "application/json");
                    request.AddStringBody(jsonObj, RestSharp.ContentType.Json);

                    m_objLogger?.WriteLog($"[DEBUG] Sending CreateMail (GraphMessage) request. userId={UserId}");
                    return client.Execute(request);
                },
                ref Error,
                m_objLogger, m_ctrl
                );

                // Holds only the last attempt's token error, as in the string overload.
                if (!string.IsNullOrEmpty(lamdaError))
                {
                    Error = lamdaError;
                    m_objLogger?.WriteLog($"[ERROR] Token error after retry. userId={UserId}, Error={lamdaError}");
                }

                if (response is not null && response.IsSuccessful)
                {
                    success = true;
                    m_objLogger?.WriteLog($"[SUCCESS] CreateMail (GraphMessage) succeeded. userId={UserId}, folderId={ParentFolderId}");
                }
                else
                {
                    // The response body becomes Error, or a fixed message when there is no
                    // response or no content.
                    Error = response?.Content ?? "Unknown error while creating mail.";
                    m_objLogger?.WriteLog($"[ERROR] CreateMail (GraphMessage) failed. userId={UserId}, " +
                        $"Status={response?.StatusCode}, Error={Error}");
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] CreateMail (GraphMessage) threw exception. userId={UserId}, Error={ex}");
            }

            return success;
        }

        /// <summary>
        /// High-level helper that handles the full MAPI → Graph JSON → Upload pipeline for a single mail item.
        /// We convert the MapiMessage directly to a GraphMessage object and call CreateMail.
        /// </summary>
        public bool UploadMapiMail(MapiMessage mapi, string ParentFolderId, string UserId, ref string Error)
        {
            // Converts one MapiMessage and posts it to the given folder, returning true only when
            // the Graph call succeeds; the reason for a failure ends up in Error.
            bool uploaded = false;
            try
            {
                // The converter also writes Error on failure, but failure is detected through
                // ErrorForThisMessage. A null mapi makes the converter throw inside its own try,
                // so it ends here with a false return.
                var graphMessage = ConvertMapiToGraphMessage(mapi, ref Error);
                if (!string.IsNullOrEmpty(graphMessage.ErrorForThisMessage))
                {
                    Error = graphMessage.ErrorForThisMessage;
                    m_objLogger?.WriteLog("[ERROR] ConvertMapiToGraphMessage failed. userId=" + UserId + ", Error=" + Error);
                    return false;
                }

                m_objLogger?.WriteLog(
                    $"[DEBUG] MapiMessage converted to GraphMessage. userId={UserId}, Subject=" +
                    graphMessage.subject);

                // The GraphMessage built above is changed in place by CreateMail before being
                // sent.
                uploaded = CreateMail(graphMessage, ParentFolderId, UserId, ref Error);

                if (uploaded)
                {
                    // Error is cleared on success so any text left in it by earlier steps or
                    // attempts does not reach the caller.
                    Error = string.Empty;
                    m_objLogger?.WriteLog($"[SUCCESS] UploadMapiMail succeeded. userId={UserId}, folderId={ParentFolderId}");
                }
                else
                {
                    // Detect and log specific error patterns
                    if (!string.IsNullOrEmpty(Error))
                    {
                        // These checks only add log lines on a lowercased copy, so "BadRequest"
                        // and "Bad Request" both match; the method returns false whether or not
                        // they match.
                        if (Error.ToLower().Contains("badrequest") ||
                            Error.ToLower().Contains("bad request"))
                        {
                            m_objLogger?.WriteLog($"[ERROR] Bad request — will not retry. userId={UserId}, Error={Error}");
                        }
                    }

                    // Log throttling if present
                    if (!string.IsNullOrEmpty(Error) &&
                        Error.ToLower().Contains("throttled"))
                    {
                        m_objLogger?.WriteLog($"[WARN] Throttling detected. userId={UserId}");
                    }
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] UploadMapiMail failed. userId={UserId}, Error={ex}");
            }

            // Failures are logged once more here, except the early return after a conversion
            // failure, which has already logged and skipped this line.
            if (!uploaded)
                m_objLogger?.WriteLog($"[ERROR] UploadMapiMail failed. userId={UserId}, folderId={ParentFolderId}, Error={Error}");

            return uploaded;
        }

        /// <summary>
        /// Fetch MIME(RFC-822) version of message using Graph properly
        /// </summary>
        public MimeOperationResult GetMimeContent(string UserId, string MessageId, ref string error)
        {
            // The result starts out with no success flag set, and error is cleared so a stale
            // value from the caller is not mistaken for a new failure.
            MimeOperationResult result = new MimeOperationResult();
            error = string.Empty;
            try
            {
                m_objLogger?.WriteLog($"[INFO] GetMimeContent started. userId={UserId}, messageId={MessageId}");

                // The $value segment asks Graph for the message's raw MIME rather than its JSON
                // form.
                string endpoint = $"https://graph.microsoft.com/v1.0/users/{UserId}/messages/{MessageId}/$value";

                using var client = new RestClient(endpoint);
                string lamdaError = string.Empty;

                var response = RetryHelper.ExecuteWithRetry(()=> { 
                    lamdaError = string.Empty;
                    string token = m_objTokenHandler.GetToken(ref lamdaError);
                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={UserId}, Error={lamdaError}");
                        return new RestResponse
                        {
                            StatusCode = HttpStatusCode.Unauthorized,
                            Content = lamdaError
                        };
                    }

                    // The full endpoint URL is given as the request resource as well as the client
                    // base URL.
                    var request = new RestRequest(endpoint, Method.Get);
                    request.AddHeader("Authorization", $"Bearer {token}");
                    // Requests the RFC-822 representation.
                    request.AddHeader("Accept", "message/rfc822");

                    m_objLogger?.WriteLog($"[INFO] Sending request to fetch MIME content.");
                    return client.Execute(request);
                },
                ref error,
                m_objLogger,m_ctrl
                );

                if (!string.IsNullOrEmpty(lamdaError))
                {
                    error = lamdaError;
                    m_objLogger?.WriteLog($"[ERROR] Token error after retry. userId={UserId}, Error={lamdaError}");
                }

                // The response is used without a null check, so a null from the retry helper
                // throws here and the catch below reports it.
                if (!response.IsSuccessful)
                {
                    result.IsSuccess = false;
                    result.ErrorMessage = response.Content;
                    m_objLogger?.WriteLog($"[ERROR] GetMimeContent API failed. Status={response.StatusCode}, Error={response.Content}");
                    return result;
                }

                result.IsSuccess = true;
                // The body bytes are stored unchanged; when they are null or empty, passing them
                // to ConvertMimeToMapi gives null with an error.
                result.MimeBytes = response.RawBytes;

                m_objLogger?.WriteLog($"[SUCCESS] MIME content fetched. messageId={MessageId}, Size={response.RawBytes?.Length}");

                return result;
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
                result.Exception = ex;
                error = ex.Message;

                m_objLogger?.WriteLog($"[EXCEPTION] GetMimeContent failed. userId={UserId}, messageId={MessageId}, Error={ex}");

                return result;
            }
        }

        /// <summary>
        /// Creates a folder inside Office365/ mail box
        /// </summary>
        public string CreateFolder(string Name, string ParentFolderId, string UserId, ref string Error)
        {
            // The result is "" when validation fails or no attempt succeeds, and can also be null
            // when a successful response has no id, so callers should test it with IsNullOrEmpty.
            string NewFolderId = "";

            try
            {
                if (string.IsNullOrWhiteSpace(UserId))
                {
                    Error = "UserId cannot be null or empty.";
                    m_objLogger?.WriteLog("[ERROR] CreateFolder called with invalid UserId.");
                    return NewFolderId;
                }

                if (string.IsNullOrWhiteSpace(Name))
                {
                    Error = "Folder name cannot be null or empty.";
                    m_objLogger?.WriteLog("[ERROR] CreateFolder called with empty Name.");
                    return NewFolderId;
                }

                string url;

                // With no parent id the folder is created at the top level of the mailbox;
                // otherwise it becomes a child folder of that parent.
                if (string.IsNullOrEmpty(ParentFolderId))
                {
                    url = $"/v1.0/users/{UserId}/mailfolders";
                    m_objLogger?.WriteLog("[INFO] Creating root mail folder.");
                }
                else
                {
                    url = $"/v1.0/users/{UserId}/mailfolders/{ParentFolderId}/childFolders";
                    m_objLogger?.WriteLog($"[INFO] Creating child folder under parentFolderId={ParentFolderId}");
                }

                // Serialised by AddJsonBody as an object with a single displayName property.
                var body = new { displayName = Name };

                // This method keeps its own loop of three attempts instead of RetryHelper.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        // Error is reset at the start of each attempt, so after the loop it
                        // describes only the last attempt's failure.
                        Error = null;
                        m_objLogger?.WriteLog($"[DEBUG] CreateFolder attempt {attempt + 1}");

                        //Wait before retrying
                        if (attempt > 0)
                        {
                            // The wait grows linearly: none before attempt 1, 10 s before attempt
                            // 2 and 20 s before attempt 3, so up to 30 s in total before any
                            // Retry-After sleeps.
                            Thread.Sleep(attempt * 10000);
                        }

                        // A token failure skips to the next attempt, which still waits first; if
                        // all three fail, "" is returned with the last token error in Error.
                        string token = m_objTokenHandler.GetToken(ref Error);
                        if (!string.IsNullOrEmpty(Error))
                        {
                            m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={UserId}, Error={Error}");
                            continue;
                        }

                        // A new client is created per attempt and disposed when the attempt's
                        // scope ends.
                        using var client = new RestClient("https://graph.microsoft.com");

                        var request = new RestRequest(url, Method.Post);
                        request.AddHeader("Authorization", "Bearer " + token);
                        request.AddHeader("Content-Type", "application/json");
                        request.AddJsonBody(body);

                        m_objLogger?.WriteLog("[DEBUG] Sending request to: https://graph.microsoft.com" + url + ", Name=" + Name);

                        var response = client.Execute(request);

                        if (response.IsSuccessful)
                        {
                            dynamic json = JsonConvert.DeserializeObject<dynamic>(response.Content);
                            // The new folder's id is read from the response JSON; the loop ends
                            // here even if that id is missing.
                            NewFolderId = json?.id;

                            m_objLogger?.WriteLog($"[SUCCESS] Folder created. folderId={NewFolderId}, attempt={attempt + 1}");
                            break;
                        }
                        else
                        {
                            // Every unsuccessful response first blocks until connectivity is
                            // confirmed, before the status is inspected.
                            ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger,m_ctrl);
                            Error = response.Content ?? response.ErrorMessage;
                            m_objLogger?.WriteLog($"[ERROR] CreateFolder failed. Attempt={attempt + 1}, Status={response.StatusCode}, " +
                                                    $"Response={Error}");

                            // 400, 404, 401 and 403 stop the loop at once; any other failing
                            // status, such as 429 or a 5xx, moves on to the next attempt.
                            if (response.StatusCode == HttpStatusCode.BadRequest ||
                                response.StatusCode == HttpStatusCode.NotFound ||
                                response.StatusCode == HttpStatusCode.Unauthorized ||
                                response.StatusCode == HttpStatusCode.Forbidden)
                            {
                                m_objLogger?.WriteLog($"[ERROR] Non-retryable status {response.StatusCode}. Stopping retries.");
                                break;
                            }

                            // For 429 the wait is the integer Retry-After value in seconds, or 30
                            // if the header is missing or not an integer, and it is added to the
                            // next attempt's own wait. Example: Retry-After "5" on attempt 1
                            // sleeps 5 s, then attempt 2 waits another 10 s before sending.
                            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                            {
                                var retryAfter = response.Headers?
                                    .FirstOrDefault(h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));

                                int delay = 30;
                                if (retryAfter != null && int.TryParse(retryAfter.Value?.ToString(), out int d))
                                    delay = d;

                                m_objLogger?.WriteLog($"[WARN] Throttled. Retrying after {delay} seconds.");
                                Thread.Sleep(delay * 1000);
                            }
                        }
                    }
                    catch (Exception innerEx)
                    {
                        // An exception in one attempt is logged and kept in Error, and the loop goes
                        // on.
                        Error = innerEx.Message;
                        m_objLogger?.WriteLog($"[EXCEPTION] CreateFolder attempt {attempt + 1} failed. Error={innerEx}");
                    }
                }

                // Both "" and a null id from a response with no id count as failure here.
                if (string.IsNullOrEmpty(NewFolderId))
                {
                    m_objLogger?.WriteLog($"[ERROR] CreateFolder failed after all retries. userId={UserId}, name={Name}");
                }

                return NewFolderId;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] CreateFolder outer catch. userId={UserId}, Error={ex}");
                return NewFolderId;
            }
        }

        /// <summary>
        /// Get all Mail Folders (Main + Sub)
        /// </summary>
        public List<MailFolder> GetMailFolders(ref string error, string userId, string folderId)
        {
            // Lists a single level: the top-level folders when folderId is empty, or the direct
            // children of that folder, following paging links until none is left; it does not
            // descend further.
            string url;
            error = string.Empty;
            var folders = new List<MailFolder>();
            try
            {
                // Page size asked of the server; the paging loop below collects every page anyway.
                var top = "50";

                if (string.IsNullOrEmpty(folderId))
                    url = "https://graph.microsoft.com/v1.0/users/" + userId + "/mailFolders?$top=" + top;
                else
                    url = "https://graph.microsoft.com/v1.0/users/" + userId + "/mailFolders/" + folderId + "/childFolders?$top=" + top;

                m_objLogger?.WriteLog(string.IsNullOrEmpty(folderId)
                        ? "[INFO] Fetching root mail folders."
                        : "[INFO] Fetching child folders for folderId=" + folderId);
                int pageIndex = 0;
                // The first URL is built above; each later one is the next-page link the previous
                // page gave, used as an absolute URL.
                while (!string.IsNullOrEmpty(url))
                {
                    pageIndex++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing mail folder page {pageIndex}. URL={url}");

                    string lamdaError = string.Empty;

                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        lamdaError = string.Empty;
                        string token = m_objTokenHandler.GetToken(ref lamdaError);
                        if (!string.IsNullOrEmpty(lamdaError))
                        {
                            m_objLogger?.WriteLog($"[ERROR] Token error. userId={userId}, Error={lamdaError}");
                            return new RestResponse
                            {
                                StatusCode = HttpStatusCode.Unauthorized,
                                Content = lamdaError
                            };
                        }

                        // A new client is built for each attempt from the current page URL, which
                        // may be absolute.
                        using var client = new RestClient(url);
                        var request = new RestRequest();
                        request.AddHeader("Authorization", $"Bearer {token}");

                        return client.ExecuteGet(request);
                    },
                    ref error,
                    m_objLogger, m_ctrl
                    );

                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        error = lamdaError;
                        m_objLogger?.WriteLog($"[ERROR] Token error after retry. userId={userId}, Error={lamdaError}");
                    }

                    // A failing page returns the folders gathered from earlier pages along with
                    // the error, so callers must check error and not just whether the list is
                    // empty.
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        m_objLogger?.WriteLog($"[ERROR] GetMailFolders API failed. Status={response.StatusCode}, Error={response.Content}");
                        return folders;
                    }

                    // A null page or a missing next link leaves url empty and ends the loop.
                    var page = JsonConvert.DeserializeObject<GraphMailFolderResponse>(response.Content);
                    if (page?.value != null && page.value.Count > 0)
                    {
                        folders.AddRange(page.value);
                        m_objLogger?.WriteLog($"[INFO] Fetched {page.value.Count} folders. Total={folders.Count}");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[DEBUG] No folders found in this page.");
                    }

                    url = page?.NextLink;
                    if (!string.IsNullOrEmpty(url))
                    {
                        m_objLogger?.WriteLog("[DEBUG] Moving to next folder page.");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[INFO] No more folder pages.");
                    }
                }

                m_objLogger?.WriteLog($"[SUCCESS] GetMailFolders completed. Total={folders.Count}, userId={userId}");
                return folders;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] GetMailFolders failed. userId={userId}, Error={ex}");
                return folders;
            }
        }

        /// <summary>
        /// Get list of Message ids from a folder
        /// </summary>
        public MessageOperationResult GetMessages(string UserId, string FolderId, ref string error)
        {
            // Returns a result object; Data is set only after every page has been read, so on any
            // failure it does not hold the messages gathered so far.
            MessageOperationResult result = new MessageOperationResult();
            List<MailMessageInfo> messages = new List<MailMessageInfo>();
            error = string.Empty;

            try
            {
                // Only id and createdDateTime are selected, which keeps each page small.
                var nextUrl = "https://graph.microsoft.com/v1.0/users/" + UserId + "/mailFolders/" + FolderId + "/messages?$select=id,createdDateTime";

                int pageIndex = 0;

                while (!string.IsNullOrEmpty(nextUrl))
                {
                    pageIndex++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing message page {pageIndex}. URL={nextUrl}");

                    // The client's base already holds the API version, so each request below uses
                    // the URL with that prefix removed.
                    using var client = new RestClient("https://graph.microsoft.com/v1.0");
                    string lamdaError = string.Empty;

                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        lamdaError = string.Empty;
                        string token = m_objTokenHandler.GetToken(ref lamdaError);
                        if (!string.IsNullOrEmpty(lamdaError))
                        {
                            m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={UserId}, Error={lamdaError}");
                            return new RestResponse
                            {
                                StatusCode = HttpStatusCode.Unauthorized,
                                Content = lamdaError
                            };
                        }

                        var request = new RestRequest(nextUrl.Replace("https://graph.microsoft.com/v1.0", ""), Method.Get);
                        request.AddHeader("Authorization", $"Bearer {token}");
                        request.AddHeader("Accept", "application/json");

                        m_objLogger?.WriteLog("[INFO] Sending request to Graph API for messages.");
                        return client.Execute(request);
                    },
                    ref error,
                    m_objLogger, m_ctrl
                    );

                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        error = lamdaError;
                        m_objLogger?.WriteLog($"[ERROR] Token error after retry. userId={UserId}, Error={lamdaError}");
                    }

                    // A page failure returns at once, and the messages from earlier pages are not
                    // put into the result.
                    if (!response.IsSuccessful)
                    {
                        result.IsSuccess = false;
                        result.ErrorMessage = response.Content;
                        m_objLogger?.WriteLog($"[ERROR] GetMessages API failed. Status={response.StatusCode}, Error={response.Content}");
                        return result;
                    }

                    // Parsing happens outside the inner try, so invalid JSON is caught by the
                    // outer catch.
                    var pageJson = Newtonsoft.Json.Linq.JObject.Parse(response.Content);
                    int countOnPage = 0;
                    try
                    {
                        // A missing "value" array makes this foreach throw, which the catch below
                        // turns into a failed result.
                        foreach (var item in pageJson["value"])
                        {
                            // A malformed item is skipped silently, for example when
                            // createdDateTime is missing and DateTime.Parse gets null;
                            // DateTime.Parse converts a time ending in Z to local time with Kind
                            // Local.
                            try
                            {
                                messages.Add(new MailMessageInfo()
                                {
                                    MessageId = item["id"]?.ToString(),
                                    CreatedDateTime = DateTime.Parse(item["createdDateTime"]?.ToString())
                                });
                                countOnPage++;
                            }
                            catch
                            {
                                // ignore parse issue of this item
                            }
                        }

                        m_objLogger?.WriteLog($"[INFO] Fetched {countOnPage} messages in page {pageIndex}. Total={messages.Count}");
                    }
                    catch (Exception ex)
                    {
                        result.IsSuccess = false;
                        result.ErrorMessage = ex.Message;
                        result.Exception = ex;
                        error = ex.Message;

                        m_objLogger?.WriteLog($"[ERROR] Parsing failed. userId={UserId}, folderId={FolderId}, Error={ex}");
                        return result;
                    }

                    // followup next page
                    nextUrl = pageJson["@odata.nextLink"]?.ToString();

                    // The loop ends when a page has no next link.
                    if (!string.IsNullOrEmpty(nextUrl))
                    {
                        m_objLogger?.WriteLog("[DEBUG] Moving to next message page.");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[INFO] No more message pages.");
                    }
                }

                // Success and data are set only after the last page, so a partial list is never
                // marked successful.
                result.IsSuccess = true;
                result.Data = messages;

                m_objLogger?.WriteLog($"[SUCCESS] GetMessages completed. Total={messages.Count}, userId={UserId}");
                return result;
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
                result.Exception = ex;
                error = ex.Message;

                m_objLogger?.WriteLog($"[EXCEPTION] GetMessages failed. userId={UserId}, folderId={FolderId}, Error={ex}");
                return result;
            }
        }

        /// <summary>
        /// Gets list of messages from mail folder using global mail methods.
        /// </summary>
        public List<MailMessageInfo> GetMailItemList(string userId, string folderId, ref string error)
        {
            // Same paging as GetMessages but returns the list itself; failure paths return
            // result.Data, which those paths never assign, so the caller gets the result's
            // starting value rather than the items fetched so far, and error carries the reason.
            MessageOperationResult result = new MessageOperationResult();
            List<MailMessageInfo> mailMessageInfoList = new List<MailMessageInfo>();
            error = string.Empty;

            try
            {
                // Starts with a path relative to the client base; each next link has the base
                // prefix removed further down.
                var nextUrl = "/users/" + userId + "/mailFolders/" + folderId + "/messages?$select=id,createdDateTime";

                int pageIndex = 0;

                while (!string.IsNullOrEmpty(nextUrl))
                {
                    pageIndex++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing mail page {pageIndex}. URL={nextUrl}");

                    string lamdaError = string.Empty;

                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        lamdaError = string.Empty;
                        string token = m_objTokenHandler.GetToken(ref lamdaError);
                        if (!string.IsNullOrEmpty(lamdaError))
                        {
                            m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={userId}, Error={lamdaError}");
                            return new RestResponse
                            {
                                StatusCode = HttpStatusCode.Unauthorized,
                                Content = lamdaError
                            };
                        }

                        // A new client is created for each attempt, with the API version already
                        // in its base URL.
                        using var client = new RestClient("https://graph.microsoft.com/v1.0");
                        var request = new RestRequest(nextUrl, Method.Get);
                        request.AddHeader("Authorization", $"Bearer {token}");
                        request.AddHeader("Accept", "application/json");

                        m_objLogger?.WriteLog("[INFO] Sending request to Graph API for mail fetch.");
                        return client.Execute(request);
                    },
                    ref error,
                    m_objLogger, m_ctrl
                    );

                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        error = lamdaError;
                        m_objLogger?.WriteLog($"[ERROR] Token error after retry. userId={userId}, Error={lamdaError}");
                    }

                    if (!response.IsSuccessful)
                    {
                        result.IsSuccess = false;
                        result.ErrorMessage = response.Content;
                        m_objLogger?.WriteLog($"[ERROR] GetMailItemList API failed. Status={response.StatusCode}, Error={response.Content}");
                        return result.Data;
                    }

                    var pageJson = Newtonsoft.Json.Linq.JObject.Parse(response.Content);
                    int countOnPage = 0;

                    try
                    {
                        // A missing "value" array throws here and is reported through the catch
                        // below.
                        foreach (var item in pageJson["value"])
                        {
                            // A malformed item is skipped silently, as in GetMessages, and
                            // DateTime.Parse turns Z times into local times.
                            try
                            {
                                mailMessageInfoList.Add(new MailMessageInfo()
                                {
                                    MessageId = item["id"]?.ToString(),
                                    CreatedDateTime = DateTime.Parse(item["createdDateTime"]?.ToString())
                                });
                                countOnPage++;
                            }
                            catch
                            {
                                // ignore parse issue of this item
                            }
                        }
                        m_objLogger?.WriteLog($"[INFO] Fetched {countOnPage} messages in page {pageIndex}. Total={mailMessageInfoList.Count}");
                    }
                    catch (Exception ex)
                    {
                        result.IsSuccess = false;
                        result.ErrorMessage = ex.Message;
                        result.Exception = ex;
                        error = ex.Message;

                        m_objLogger?.WriteLog($"[ERROR] Parsing failed. userId={userId}, folderId={folderId}, Error={ex}");
                        return result.Data;
                    }

                    nextUrl = pageJson["@odata.nextLink"]?.ToString();
                    if (!string.IsNullOrEmpty(nextUrl))
                    {
                        m_objLogger?.WriteLog("[DEBUG] Moving to next mail page.");
                        // The absolute next link is made relative so it fits the versioned base
                        // URL of the client.
                        nextUrl = nextUrl.Replace("https://graph.microsoft.com/v1.0", "");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[INFO] No more mail pages.");
                    }
                }

                result.IsSuccess = true;
                result.Data = mailMessageInfoList;

                m_objLogger?.WriteLog($"[SUCCESS] GetMailItemList completed. Total={mailMessageInfoList.Count}, userId={userId}, folderId={folderId}");
                return result.Data;
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
                result.Exception = ex;
                error = ex.Message;

                m_objLogger?.WriteLog($"[EXCEPTION] GetMailItemList failed. userId={userId}, folderId={folderId}, Error={ex}");
                return result.Data;
            }
        }

        /// <summary>
        /// Get all Folders in User mail box
        /// </summary>
        public List<MailFolder> GetFolders(ref string error, string userId, string folderId = null)
        {
            // Passes through to GetMailFolders; leaving folderId at null lists the top-level
            // folders.
            return GetMailFolders(ref error, userId, folderId);
        }
    }
}
