/*
 * Reads and writes Outlook contacts through Microsoft Graph for one mailbox user at a time. The
 * three read methods build a URL and then loop page by page until a response carries no NextLink.
 * Each page is fetched inside RetryHelper.ExecuteWithRetry with a token taken from the shared
 * TokkenHandler. UploadContact and CreateContactFolder instead send one POST through the same
 * retry wrapper after preparing the payload. GetFolders and CreateFolder adapt the folder methods
 * to the destination interfaces. The Graph-calling methods catch exceptions and report failures
 * through a ref error string plus a null or partial result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using CommonAPI;
using LocalOprations;
using LocalOprations.PstToO365;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace MOCommunicator
{
    /// <summary>
    /// Handles all Microsoft Graph API interactions for contact operations
    /// including fetching contact folders, contact items, and uploading contacts.
    /// </summary>
    public class ContactOprations : IContactDestination, IDestinationProvider
    {
        /// <summary>
        /// Beta endpoint used by GetContactItemsList and by both POSTs; folder reads and
        /// GetContactItemsListInResponse use full v1.0 URLs instead.
        /// </summary>
        private const string BaseUrl = "https://graph.microsoft.com/beta";
        /// <summary>
        /// May be null; every use goes through ?. so logging is simply skipped.
        /// </summary>
        private CommonAPI.LogGenerator m_objLogger;
        private LocalOprations.CExecutionHandlerForBackend m_CExeHandler;
        /// <summary>
        /// Asked for a token on every request attempt, so each retry uses whatever token the
        /// handler returns at that moment.
        /// </summary>
        private TokkenHandler m_objTokenHandler;
        /// <summary>
        /// Execution controller handed to RetryHelper on every Graph call.
        /// </summary>
        private ExecutionController m_ctrl;

        public ContactOprations(
            TokkenHandler objTokenHandler,
            CommonAPI.LogGenerator objLogger,
            ExecutionController ctrl)
        {
            m_objLogger = objLogger;
            m_objTokenHandler = objTokenHandler;
            m_ctrl = ctrl;
        }

        // ─────────────────────────────────────────────────────────────────────
        // GetContactFolders
        //
        // Fetches contact folders for a M365 user mailbox.
        // Handles pagination via @odata.nextLink so large accounts are fully covered.
        // When folderId is null/empty  → fetches root folders.
        // When folderId is provided    → fetches child folders of that parent.
        //
        // Returns: List<GraphContactFolder> with id and displayName
        // ─────────────────────────────────────────────────────────────────────
        public List<GraphContactFolder> GetContactFolders(ref string error, string userId, string folderId = null)
        {
            // Pages are appended here in order; if a later page fails, the folders from earlier
            // pages are still returned alongside the error.
            List<GraphContactFolder> allFolders = new List<GraphContactFolder>();

            try
            {
                m_objLogger?.WriteLog("[INFO] GetContactFolders started. userId=" + userId + ", folderId=" + folderId);

                // Root folders → /contactFolders
                // Child folders → /contactFolders/{folderId}/childFolders
                string url = string.IsNullOrEmpty(folderId)
                    ? "https://graph.microsoft.com/v1.0/users/" + userId + "/contactFolders?$top=50"
                    : "https://graph.microsoft.com/v1.0/users/" + userId + "/contactFolders/" + folderId + "/childFolders?$top=999";

                m_objLogger?.WriteLog(string.IsNullOrEmpty(folderId)
                    ? "[INFO] Fetching root contact folders."
                    : "[INFO] Fetching child folders for folderId=" + folderId);

                int pageCount = 0;

                // The loop ends when a page has no NextLink, because url is replaced by
                // resp?.NextLink after each page; an empty body that deserializes to null ends it
                // too. If Graph splits 120 root folders into pages of 50, 50 and 20, the loop runs
                // three times.
                while (!string.IsNullOrEmpty(url))
                {
                    pageCount++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing folder page {pageCount}. URL={url}");

                    // Written by the lambda; reset at the start of each attempt so a token error
                    // from an earlier attempt cannot mark a later one as failed.
                    string lamdaError = string.Empty;

                    // Each attempt fetches a token and builds a new RestClient for the current
                    // page URL. A token failure comes back as a synthetic 401 whose Content is the
                    // token error, so it passes through the same IsSuccessful check below and
                    // lands in error.
                    RestResponse response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        lamdaError = string.Empty;
                        string accessToken = m_objTokenHandler.GetToken(ref lamdaError);

                        if (!string.IsNullOrEmpty(lamdaError))
                        {
                            m_objLogger?.WriteLog("[ERROR] Token error. userId=" + userId + ", Error=" + lamdaError);
                            return new RestResponse
                            {
                                StatusCode = System.Net.HttpStatusCode.Unauthorized,
                                Content = lamdaError
                            };
                        }

                        using var client = new RestClient(url);
                        var request = new RestRequest();
                        request.AddHeader("Authorization", "Bearer " + accessToken);
                        return client.ExecuteGet(request);

                    }, ref error, m_objLogger, m_ctrl, maxRetries: 3, baseDelayMs: 10000);

                    // Stops paging at the first failed page: error receives the raw response body,
                    // and the folders gathered so far are returned.
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        m_objLogger?.WriteLog($"[ERROR] GetContactFolders API failed. Status={response.StatusCode}, Error={response.Content}");
                        return allFolders;
                    }

                    // A null result, as from an empty body, is absorbed by the null-conditional
                    // checks below.
                    var resp = JsonConvert.DeserializeObject<GraphContactFolderResponse>(response.Content);

                    if (resp?.value != null && resp.value.Count > 0)
                    {
                        allFolders.AddRange(resp.value);
                        m_objLogger?.WriteLog($"[INFO] Fetched {resp.value.Count} folders. Total={allFolders.Count}");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[DEBUG] No folders found in this page.");
                    }

                    if (!string.IsNullOrEmpty(resp?.NextLink))
                    {
                        m_objLogger?.WriteLog("[DEBUG] Moving to next folder page.");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[INFO] No more folder pages.");
                    }

                    url = resp?.NextLink;
                }

                m_objLogger?.WriteLog($"[SUCCESS] GetContactFolders completed. Total folders={allFolders.Count}, userId={userId}");
            }
            catch (Exception ex)
            {
                // Exceptions such as malformed JSON set error to the message and return whatever
                // was collected.
                error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] GetContactFolders failed. userId={userId}, Error={ex}");
            }

            return allFolders;
        }

        // ─────────────────────────────────────────────────────────────────────
        // GetContactItemsList
        //
        // Fetches contact items from a specific folder (or root if no folderId).
        // Handles pagination via @odata.nextLink so large folders are fully fetched.
        //
        // Returns: List<Contact> with all fields selected via $select=*
        // ─────────────────────────────────────────────────────────────────────
        public List<Contact> GetContactItemsList(ref string error, string userId, string folderId = null)
        {
            // Cleared at entry so a caller can test error for emptiness to detect failure; the
            // retry call and the failure paths may overwrite it.
            error = string.Empty;

            List<Contact> contactsList = new List<Contact>();

            // Asks for 100 contacts per page with every property; the same query is appended to
            // both the root URL and the folder URL.
            string fields = "$top=100&$select=*";

            try
            {
                m_objLogger?.WriteLog("[INFO] GetContactItemsList started. userId=" + userId + ", folderId=" + folderId);

                string url;

                // A null or empty folderId reads the user's /contacts collection; otherwise only
                // the given folder's contacts are read.
                if (string.IsNullOrEmpty(folderId))
                {
                    url = $"{BaseUrl}/users/{userId}/contacts?{fields}";
                    m_objLogger?.WriteLog("[INFO] Fetching contacts from root folder.");
                }
                else
                {
                    url = $"{BaseUrl}/users/{userId}/contactFolders/{folderId}/contacts?{fields}";
                    m_objLogger?.WriteLog("[INFO] Fetching contacts from folderId=" + folderId);
                }

                int pageCount = 0;

                while (!string.IsNullOrEmpty(url))
                {
                    pageCount++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing contact page {pageCount}. URL={url}");

                    string lamdaError = string.Empty;

                    // Same token-per-attempt pattern as GetContactFolders: a token failure becomes
                    // a synthetic 401 carrying the token error as Content.
                    RestResponse response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        lamdaError = string.Empty;
                        var accessToken = m_objTokenHandler.GetToken(ref lamdaError);

                        if (!string.IsNullOrEmpty(lamdaError))
                        {
                            m_objLogger?.WriteLog("[ERROR] Token error. userId=" + userId + ", Error=" + lamdaError);
                            return new RestResponse
                            {
                                StatusCode = System.Net.HttpStatusCode.Unauthorized,
                                Content = lamdaError
                            };
                        }

                        using var client = new RestClient(url);
                        var request = new RestRequest();
                        request.AddHeader("Authorization", "Bearer " + accessToken);
                        return client.ExecuteGet(request);

                    }, ref error, m_objLogger, m_ctrl, maxRetries: 3, baseDelayMs: 10000);

                    // On a failed page the raw body becomes error, and the contacts from earlier
                    // pages are returned.
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        m_objLogger?.WriteLog($"[ERROR] GetContactItemsList API failed. Status={response.StatusCode}, Error={response.Content}");
                        return contactsList;
                    }

                    var resp = JsonConvert.DeserializeObject<GraphContactResponse>(response.Content);

                    if (resp?.value != null && resp.value.Count > 0)
                    {
                        for (int i = 0; i < resp.value.Count; i++)
                        {
                            try
                            {
                                contactsList.Add(resp.value[i]);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[DEBUG] No contacts found in this page.");
                    }

                    // This reader logs no per-page totals; NextLink alone decides whether another
                    // page is fetched, and a null resp ends the loop.
                    url = resp?.NextLink;
                }

                m_objLogger?.WriteLog($"[SUCCESS] GetContactItemsList completed. Total contacts={contactsList.Count}, userId={userId}");
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] GetContactItemsList failed. userId={userId}, Error={ex}");
            }

            return contactsList;
        }

        // ─────────────────────────────────────────────────────────────────────
        // GetContactItemsListInResponse
        //
        // Same as GetContactItemsList but uses v1.0 endpoint.
        // Fetches contact items from a specific folder (or root if no folderId).
        // Handles pagination via @odata.nextLink so large folders are fully fetched.
        // ─────────────────────────────────────────────────────────────────────
        public List<Contact> GetContactItemsListInResponse(ref string error, string userId, string folderId = null)
        {
            error = string.Empty;

            List<Contact> contactsList = new List<Contact>();

            string fields = "$top=100&$select=*";

            try
            {
                // Logs under the GetContactItemsList name, so lines from both readers look alike;
                // the v1.0 or beta host in the debug URL tells them apart.
                m_objLogger?.WriteLog("[INFO] GetContactItemsList started. userId=" + userId + ", folderId=" + folderId);

                string url;

                if (string.IsNullOrEmpty(folderId))
                {
                    // Full v1.0 URLs are written out here because BaseUrl points at beta.
                    url = $"https://graph.microsoft.com/v1.0/users/{userId}/contacts?{fields}";
                    m_objLogger?.WriteLog("[INFO] Fetching contacts from root folder.");
                }
                else
                {
                    url = $"https://graph.microsoft.com/v1.0/users/{userId}/contactFolders/{folderId}/contacts?{fields}";
                    m_objLogger?.WriteLog("[INFO] Fetching contacts from folderId=" + folderId);
                }

                int pageCount = 0;

                while (!string.IsNullOrEmpty(url))
                {
                    pageCount++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing contact page {pageCount}. URL={url}");

                    string lamdaError = string.Empty;

                    // Fetches a token on each attempt; a token failure is returned as a synthetic
                    // 401 so the IsSuccessful check below reports it.
                    RestResponse response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        lamdaError = string.Empty;
                        var accessToken = m_objTokenHandler.GetToken(ref lamdaError);

                        if (!string.IsNullOrEmpty(lamdaError))
                        {
                            m_objLogger?.WriteLog("[ERROR] Token error. userId=" + userId + ", Error=" + lamdaError);
                            return new RestResponse
                            {
                                StatusCode = System.Net.HttpStatusCode.Unauthorized,
                                Content = lamdaError
                            };
                        }

                        using var client = new RestClient(url);
                        var request = new RestRequest();
                        request.AddHeader("Authorization", "Bearer " + accessToken);
                        return client.ExecuteGet(request);

                    }, ref error, m_objLogger, m_ctrl, maxRetries: 3, baseDelayMs: 10000);

                    // Failure on any page stops paging; error gets the raw body and earlier pages
                    // are kept.
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        m_objLogger?.WriteLog($"[ERROR] GetContactItemsList API failed. Status={response.StatusCode}, Error={response.Content}");
                        return contactsList;
                    }

                    var resp = JsonConvert.DeserializeObject<GraphContactResponse>(response.Content);

                    if (resp?.value != null && resp.value.Count > 0)
                    {
                        // The whole page is appended at once; Total is the running count across
                        // pages, so pages of 100 and 40 log Total=100 and then Total=140.
                        contactsList.AddRange(resp.value);
                        m_objLogger?.WriteLog($"[INFO] Fetched {resp.value.Count} contacts. Total={contactsList.Count}");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[DEBUG] No contacts found in this page.");
                    }

                    if (!string.IsNullOrEmpty(resp?.NextLink))
                    {
                        m_objLogger?.WriteLog("[DEBUG] Moving to next contact page.");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[INFO] No more contact pages.");
                    }

                    url = resp?.NextLink;
                }

                m_objLogger?.WriteLog($"[SUCCESS] GetContactItemsList completed. Total contacts={contactsList.Count}, userId={userId}");
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] GetContactItemsList failed. userId={userId}, Error={ex}");
            }

            return contactsList;
        }

        // ─────────────────────────────────────────────────────────────────────
        // UploadContact
        //
        // Uploads a Contact to a M365 user mailbox via Graph API.
        // Strips all server-side IDs before upload — Microsoft auto-assigns new ones.
        // Cleans up empty arrays, deduplicates phones,
        // and strips RTF/HTML from personalNotes before serializing to JSON.
        //
        // Returns: created contact Id on success, null on failure
        // ─────────────────────────────────────────────────────────────────────
        public string UploadContact(Contact contact, string userId, string folderId, ref string error)
        {
            try
            {
                m_objLogger?.WriteLog("[INFO] UploadContact started. userId=" + userId + ", folderId=" + folderId);

                // ── Null checks ───────────────────────────────────────────
                if (contact == null)
                {
                    error = "Contact is null.";
                    m_objLogger?.WriteLog("[ERROR] UploadContact failed. Reason: " + error + ", userId=" + userId);
                    return null;
                }

                if (string.IsNullOrWhiteSpace(userId))
                {
                    error = "User ID is missing.";
                    m_objLogger?.WriteLog("[ERROR] UploadContact failed. Reason: " + error);
                    return null;
                }

                // ── Strip server-assigned fields ──────────────────────────
                // These fields are set by Graph API on read — sending them back
                // on a POST causes Microsoft to reject the contact item
                contact.Id                = null;
                // These clears act on the caller's Contact object itself, so after the call it no
                // longer holds its source Id, etag or folder.
                contact.ODataEtag         = null;
                contact.changeKey         = null;
                contact.createdDateTime   = null;
                contact.lastModifiedDateTime = null;
                contact.parentFolderId    = null;

                // ── Read-only derived properties ──────────────────────────
                // mobilePhone and businessPhones are computed on read from phones[] —
                // Graph API returns 400 if these are sent back on POST
                contact.mobilePhone    = null;
                contact.businessPhones = null;

                // ── EntityID-bound email properties ───────────────────────
                // All EmailAddress props (primary/secondary/tertiary) still carry EntityID
                // — Graph API rejects them on POST. Clearing all three here.
                // emailAddresses[] (TypedEmailAddress list) has no EntityID — always uploaded.
                contact.primaryEmailAddress   = null;
                contact.secondaryEmailAddress = null;
                contact.tertiaryEmailAddress  = null;

                // ── Sanitize fields ───────────────────────────────────────
                if (string.IsNullOrWhiteSpace(contact.gender) ||
                    contact.gender.Equals("Unspecified", StringComparison.OrdinalIgnoreCase) ||
                    contact.gender.Equals("NotSpecified", StringComparison.OrdinalIgnoreCase))
                {
                    // Blank, "Unspecified" or "NotSpecified" in any letter case becomes null and
                    // is then left out of the JSON; "unspecified" is dropped while "male" is sent
                    // as is.
                    contact.gender = null;
                }

                // ── Null out empty arrays ─────────────────────────────────
                // Graph API rejects empty arrays — null them so JsonIgnoreCondition
                // will omit them from the serialized JSON body
                if (contact.emailAddresses?.Count == 0)
                    contact.emailAddresses = null;

                if (contact.phones?.Count == 0)
                    contact.phones = null;

                if (contact.businessPhones?.Count == 0)
                    contact.businessPhones = null;

                if (contact.postalAddresses?.Count == 0)
                    contact.postalAddresses = null;

                if (contact.imAddresses?.Count == 0)
                    contact.imAddresses = null;

                if (contact.websites?.Count == 0)
                    contact.websites = null;

                if (contact.children?.Count == 0)
                    contact.children = null;

                if (contact.categories?.Count == 0)
                    contact.categories = null;

                // ── Deduplicate phones by type ────────────────────────────
                // Graph API rejects duplicate phone types in the same POST payload
                if (contact.phones != null)
                {
                    // Keeps only entries that have both a non-blank Number and a non-blank Type,
                    // then keeps the first entry of each Type, ignoring case. For example,
                    // [mobile:111, Mobile:222, home:(blank)] becomes [mobile:111]: the blank home
                    // number is dropped and Mobile collides with mobile.
                    contact.phones = contact.phones
                        .Where(p => !string.IsNullOrWhiteSpace(p?.Number) &&
                                    !string.IsNullOrWhiteSpace(p?.Type))
                        .GroupBy(p => p.Type, StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.First())
                        .ToList();

                    // If filtering removed every entry, the list is set to null again so the
                    // property is omitted instead of sent as an empty array.
                    if (contact.phones.Count == 0)
                        contact.phones = null;
                }

                // ── Strip RTF/HTML from personalNotes ─────────────────────
                // Graph API requires plain text — send RTF and it returns 400.
                contact.personalNotes = ContactTextHelper.StripToPlainText(contact.personalNotes);

                // ── Serialize to JSON ─────────────────────────────────────
                string jsonBody = System.Text.Json.JsonSerializer.Serialize(contact,
                    new System.Text.Json.JsonSerializerOptions
                    {
                        WriteIndented        = true,
                        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                    });

                m_objLogger?.WriteLog($"[DEBUG] Contact serialized. JSON size={jsonBody?.Length} bytes");
                m_objLogger?.WriteLog("[DEBUG] JSON body:\n" + jsonBody);

                // One client serves every attempt; url below is relative to BaseUrl, so the POST
                // goes to the beta endpoint.
                using var client = new RestClient(BaseUrl);

                // A blank folderId creates the contact in the user's /contacts collection;
                // otherwise it is created inside the given folder.
                string url = string.IsNullOrWhiteSpace(folderId)
                    ? $"/users/{userId}/contacts"
                    : $"/users/{userId}/contactFolders/{folderId}/contacts";

                m_objLogger?.WriteLog("[INFO] POST " + url);

                string lamdaError = string.Empty;

                // jsonBody was serialized once above, so every attempt sends the same payload;
                // only the token and the request are rebuilt per attempt.
                RestResponse response = RetryHelper.ExecuteWithRetry(() =>
                {
                    lamdaError = string.Empty;
                    var accessToken = m_objTokenHandler.GetToken(ref lamdaError);

                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        m_objLogger?.WriteLog("[ERROR] Token failed. userId=" + userId + ", Error=" + lamdaError);
                        return new RestResponse
                        {
                            StatusCode = System.Net.HttpStatusCode.Unauthorized,
                            Content    = lamdaError
                        };
                    }

                    var request = new RestRequest(url, Method.Post);
                    request.AddHeader("Authorization", "Bearer " + accessToken);
                    request.AddHeader("Content-Type", "application/json");
                    request.AddStringBody(jsonBody, DataFormat.Json);
                    return client.Execute(request);

                }, ref error, m_objLogger, m_ctrl, maxRetries: 3, baseDelayMs: 10000);

                // The error message joins the status and the body, for example "Graph API Error:
                // BadRequest - {...}".
                if (!response.IsSuccessful)
                {
                    error = $"Graph API Error: {response.StatusCode} - {response.Content}";
                    m_objLogger?.WriteLog($"[ERROR] UploadContact failed. userId={userId}, " +
                                          $"Status={response.StatusCode}, Body={response.Content}");
                    return null;
                }

                // Reads the new contact's Id from the response with Newtonsoft. A success status
                // whose body lacks an Id still returns null, and this step does not set error.
                var createdContact = JsonConvert.DeserializeObject<Contact>(response.Content);

                if (createdContact == null || string.IsNullOrWhiteSpace(createdContact.Id))
                {
                    m_objLogger?.WriteLog("[ERROR] Deserialization failed or Id missing. Response: " + response.Content);
                    return null;
                }

                m_objLogger?.WriteLog($"[SUCCESS] Contact uploaded. userId={userId}, contactId={createdContact.Id}");
                return createdContact.Id;
            }
            catch (Exception ex)
            {
                // Prefixes the message with "Exception: "; the stack trace goes only to the log.
                error = "Exception: " + ex.Message;
                m_objLogger?.WriteLog("[Exception] UploadContact: " + error + "\n" + ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Serializes a Contact with Newtonsoft and prunes empty values through
        /// RemoveEmptyProperties; any exception yields an empty string instead of JSON.
        /// </summary>
        private string ConvertToJson(Contact contact)
        {
            try
            {
                var json = JObject.FromObject(contact);

                RemoveEmptyProperties(json);

                return json.ToString(Formatting.Indented);
            }
            catch (Exception)
            { }
            return string.Empty;
        }

        /// <summary>
        /// Removes properties that are null, blank strings, empty arrays or empty objects, and
        /// array items that are null, blank strings or empty objects. An empty array sitting
        /// directly inside another array is kept.
        /// </summary>
        private static void RemoveEmptyProperties(JToken token)
        {
            try
            {
                if (token.Type == JTokenType.Object)
                {
                    // ToList takes a snapshot, so prop.Remove does not change the sequence being
                    // enumerated.
                    foreach (var prop in token.Children<JProperty>().ToList())
                    {
                        // Children are cleaned first, so a parent left empty by that cleanup is
                        // removed in the same pass: {"a":{"b":""}} loses b and then a.
                        RemoveEmptyProperties(prop.Value);

                        bool shouldRemove =
                            prop.Value.Type == JTokenType.Null ||
                            (prop.Value.Type == JTokenType.String && string.IsNullOrWhiteSpace(prop.Value.ToString())) ||
                            (prop.Value.Type == JTokenType.Array && !prop.Value.HasValues) ||
                            (prop.Value.Type == JTokenType.Object && !prop.Value.HasValues);

                        if (shouldRemove)
                            prop.Remove();
                    }
                }
                else if (token.Type == JTokenType.Array)
                {
                    foreach (var item in token.Children().ToList())
                    {
                        RemoveEmptyProperties(item);

                        bool shouldRemove =
                            item.Type == JTokenType.Null ||
                            (item.Type == JTokenType.String && string.IsNullOrWhiteSpace(item.ToString())) ||
                            (item.Type == JTokenType.Object && !item.HasValues);

                        if (shouldRemove)
                            item.Remove();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public string CreateContactFolder(
    ref string errorMessage,
    string userId,
    string displayName,
    string parentFolderId = null)
        {
            // Cleared at entry so each call starts with no error; the validation checks below
            // return null without sending any request.
            errorMessage = string.Empty;

            try
            {
                if (string.IsNullOrWhiteSpace(userId))
                {
                    errorMessage = "User ID is required.";
                    return null;
                }

                if (string.IsNullOrWhiteSpace(displayName))
                {
                    errorMessage = "Display name is required.";
                    return null;
                }

                m_objLogger?.WriteLog(
                    $"[INFO] CreateContactFolder userId={userId}, displayName={displayName}, parentFolderId={parentFolderId}");

                using var client = new RestClient(BaseUrl);

                // This path has no leading slash and is joined to BaseUrl; an empty parentFolderId
                // creates a top-level folder, otherwise a child of that folder.
                string url = string.IsNullOrEmpty(parentFolderId)
                    ? $"users/{userId}/contactFolders"
                    : $"users/{userId}/contactFolders/{parentFolderId}/childFolders";

                string lamderror = string.Empty;

                // Each attempt builds a new request, fetches a token and attaches a body holding
                // only displayName; a token failure returns a synthetic 401 with the token error
                // as Content.
                RestResponse response = RetryHelper.ExecuteWithRetry(() =>
                {
                    var request = new RestRequest(url, Method.Post);
                    request.AddHeader("Content-Type", "application/json");

                    lamderror = string.Empty;
                    var accessToken = m_objTokenHandler.GetToken(ref lamderror);

                    if (!string.IsNullOrEmpty(lamderror))
                    {
                        m_objLogger?.WriteLog(
                            $"[ERROR] Token failed. userId={userId}, err={lamderror}");

                        return new RestResponse
                        {
                            StatusCode = System.Net.HttpStatusCode.Unauthorized,
                            Content = lamderror
                        };
                    }

                    request.AddHeader("Authorization", "Bearer " + accessToken);

                    request.AddJsonBody(new { displayName = displayName });

                    return client.Execute(request);

                }, ref errorMessage, m_objLogger, m_ctrl, maxRetries: 3, baseDelayMs: 10000);

                // Checked before IsSuccessful, so a folder that already exists is reported as the
                // fixed string "Conflict" with a null return, which lets callers tell it apart
                // from other failures.
                if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    m_objLogger?.WriteLog(
                        $"[WARN] CreateContactFolder 409 Conflict — folder already exists. userId={userId}, displayName={displayName}");
                    errorMessage = "Conflict";
                    return null;
                }

                if (!response.IsSuccessful)
                {
                    errorMessage = $"Graph API Error: {response.StatusCode} - {response.Content}";
                    m_objLogger?.WriteLog(
                        $"[ERROR] CreateContactFolder failed. userId={userId}, Status={response.StatusCode}, Content={response.Content}");
                    return null;
                }

                // Takes "id" from the response; a success body without it returns an empty string
                // rather than null.
                string folderId = Newtonsoft.Json.Linq.JObject.Parse(response.Content)["id"]?.ToString()
                    ?? string.Empty;

                m_objLogger?.WriteLog(
                    $"[SUCCESS] Contact folder created. userId={userId}, folderId={folderId}, displayName={displayName}");

                return folderId;
            }
            catch (Exception ex)
            {
                // Exceptions, including a response body that is not JSON, return null with the
                // exception message.
                errorMessage = ex.Message;
                m_objLogger?.WriteLog(
                    $"[ERROR] CreateContactFolder exception. userId={userId}, err={ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Adapter that takes the interface's parameter order and passes the arguments to
        /// CreateContactFolder unchanged.
        /// </summary>
        public string CreateFolder(string displayName, string parentFolderId, string userId, ref string error)
        {
            return CreateContactFolder(ref error, userId, displayName, parentFolderId);
        }

        /// <summary>
        /// Copies only id and displayName into each MailFolder. On an API failure,
        /// GetContactFolders' partial list is mapped and returned with error set.
        /// </summary>
        public List<MailFolder> GetFolders(ref string error, string userId, string folderId = null)
        {
            var resultFolders = new List<MailFolder>();
            var folders = GetContactFolders(ref error, userId, folderId);

            folders.ForEach(f => {
                resultFolders.Add(new MailFolder() { Id = f.id, DisplayName = f.displayName });
            });

            if (folders == null)
                return null;

            return resultFolders;
        }
    }
}
