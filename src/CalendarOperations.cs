/*
 * Reads and writes calendar folders and appointments in a user's Exchange mailbox through EWS,
 * acting as that user by impersonation. Every public operation first calls GetOrRefreshService,
 * which keeps one ExchangeService in _service for one user and rebuilds it from the token handler
 * when the user changes or 55 minutes pass. Because that field is shared, calls for different
 * users switch the impersonated identity back and forth. Remote calls run through
 * RetryHelper.ExecuteWithRetryEWS with the logger and execution controller. Failures mostly come
 * back as null or empty results plus a message in the ref error argument. Copying an appointment
 * reads a source from getEventContent, or converts a MAPI calendar, then rebuilds it field by
 * field in CreateAppointmentInTarget, where Bind swaps in fallbacks for properties that were never
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonAPI;
using LocalOprations.PstToO365;
using Microsoft.Exchange.WebServices.Data;

namespace MOCommunicator
{
    public class CalendarOperations : ICalendarDestination,IDestinationProvider
    {
        private TokkenHandler m_objTokenHandler;
        private LogGenerator m_objLogger;
        /// <summary>
        /// Shared by every method; each public call reassigns it from GetOrRefreshService, so it
        /// holds whichever user was impersonated last.
        /// </summary>
        private ExchangeService _service;
        /// <summary>
        /// UTC instant after which the cached service is rebuilt; MinValue makes the first call
        /// always rebuild.
        /// </summary>
        private DateTime _serviceExpiry = DateTime.MinValue;
        /// <summary>
        /// User the cached service currently impersonates; it is compared by exact string equality,
        /// so a change in letter case forces a rebuild.
        /// </summary>
        private string _currentUserSmtp;
        /// <summary>
        /// Passed unchanged into every RetryHelper call.
        /// </summary>
        private readonly ExecutionController m_ctrl;
        /// <summary>
        /// Reuses the cached service only when the user matches and the expiry has not passed;
        /// otherwise it gets a fresh service and impersonates the user. For example, a call for a
        /// user at 10:00 sets the expiry to 10:55. A second call for the same user at 10:30 reuses
        /// the service, a call for another user rebuilds it, and any call after 10:55 rebuilds it.
        /// On failure it returns null and the error begins with "Failed to get ExchangeService: ".
        /// </summary>
        private ExchangeService GetOrRefreshService(string userSmtp, ref string error)
        {
            // keep _service if still valid & same user
            if (_service != null && _currentUserSmtp == userSmtp && DateTime.UtcNow < _serviceExpiry)
                return _service;


            _service = m_objTokenHandler.GetExchangeService(ref error);
            // A non-empty error counts as failure even when a service object came back.
            if (_service == null || !String.IsNullOrEmpty(error))
            {
                error = "Failed to get ExchangeService: " + error;
                m_objLogger?.WriteLog(
                    "[ERROR] GetOrRefreshService failed. " +
                    "user=" + userSmtp + ", " +
                    "err=" + error);
                // Clearing all three cache fields ensures the next call makes a fresh attempt
                // instead of taking the fast path with a broken service.
                _service = null;
                _currentUserSmtp = null;
                _serviceExpiry = DateTime.MinValue;
                return null;
            }

            // (re)apply impersonation for this user
            _service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, userSmtp);
            // Recording the user and expiry is what lets the fast path above match on later calls.
            _currentUserSmtp = userSmtp;
            _serviceExpiry = DateTime.UtcNow.AddMinutes(55); // refresh before 1hr token expiry
            m_objLogger?.WriteLog(
                $"[INFO] ExchangeService refreshed. user={userSmtp}, " +
                $"expiresAt={_serviceExpiry:HH:mm:ss}");
            return _service;
        }


        /// <summary>
        /// Only stores the collaborators; no service is fetched until the first operation runs.
        /// </summary>
        public CalendarOperations(TokkenHandler objTokenHandler, LogGenerator objLogger, ExecutionController ctrl)
        {
            m_objTokenHandler = objTokenHandler;
            m_objLogger = objLogger;
            m_ctrl = ctrl;
        }
        /// <summary>
        /// Maps each child calendar folder to a MailFolder. ParentId is the folderId that was
        /// passed in, which may be empty to mean the Calendar root. FolderType is always
        /// "IPF.Appointment", whatever the server's folder class is. An exception yields an empty
        /// list with its message in error.
        /// </summary>
        public List<MailFolder> GetFolders(ref string error, string userId, string folderId)
        {
            try
            {
                return GetCalendarFolders(userId, folderId, ref error)
                       .Select(f => new MailFolder
                       {
                           Id = f.Id,
                           DisplayName = f.DisplayName,
                           ParentId = folderId,
                           FolderType = "IPF.Appointment"
                       })
                       .ToList();
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return new List<MailFolder>();
            }
        }
        /// <summary>
        /// Returns the new folder's unique id string, or null. Exceptions are swallowed without
        /// touching error, and an existing folder also yields null while error keeps the server
        /// message.
        /// </summary>
        public string CreateFolder(string displayName, string parentFolderId, string userId, ref string error)
        {
            try
            {
                var folderId = CreateCalendarFolder(parentFolderId, displayName, userId, ref error);
                return folderId?.UniqueId;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Lists only the direct children of the parent folder (shallow traversal), 100 per
        /// request, following server paging until MoreAvailable is false. It returns null if no
        /// service could be obtained. On an exception it returns the folders gathered before the
        /// failure, with error set.
        /// </summary>
        public List<FolderInfo> GetCalendarFolders(string userId, string parentFolderId, ref string error)
        {
            error = string.Empty;
            var folders = new List<FolderInfo>();

            try
            {
                // ✅ Force user-specific service
                _service = GetOrRefreshService(userId, ref error);
                if (_service == null)
                    return null;

                FolderId baseFolderId;
                // An empty parent means the user's Calendar root, addressed through an explicit
                // mailbox for that user.
                if (string.IsNullOrEmpty(parentFolderId))
                    baseFolderId = new FolderId(WellKnownFolderName.Calendar, new Mailbox(userId));
                else
                    baseFolderId = new FolderId(parentFolderId);

                // ✅ Pagination loop
                int pageSize = 100;
                int offset = 0;
                bool moreItems = true;

                while (moreItems)
                {
                    // Paging example: with 230 child folders, requests start at offsets 0, 100 and
                    // 200, and the third reply reports no more available.
                    var view = new FolderView(pageSize, offset)
                    {
                        Traversal = FolderTraversal.Shallow
                    };

                    var results = RetryHelper.ExecuteWithRetryEWS(
                        () =>
                        {
                            FindFoldersResults findResults = _service.FindFolders(baseFolderId, view);

                            m_objLogger?.WriteLog(
                                string.Format("GetCalendarFolders: FindFolders returned {0} folders for user {1}",
                                              findResults?.Folders?.Count ?? 0, userId)
                            );

                            return findResults;
                        },
                        ref error,
                        m_objLogger,
                        m_ctrl
                        // defaults maxRetries=3, delayMs=10000
                    );

                    // A per-folder try lets one folder that fails to map be skipped without losing
                    // the rest of the page.
                    foreach (var folder in results.Folders)
                    {
                        try
                        {
                            folders.Add(new FolderInfo { Id = folder.Id.UniqueId, DisplayName = folder.DisplayName });
                        }
                        catch (Exception)
                        {
                            // Just skip the folder, continue reading others
                        }
                    }

                    moreItems = results.MoreAvailable;
                    // The next page's start comes from the server's NextPageOffset rather than
                    // from offset plus pageSize.
                    if (moreItems)
                        offset = results.NextPageOffset.GetValueOrDefault();
                }
            }
            catch (Exception ex)
            {
                // No rethrow here, so the method still logs completion and returns the partial
                // list.
                error = ex.Message;
                m_objLogger?.WriteLog(
                    $"GetCalendarFolders: Exception. userId={userId}, parentFolderId={parentFolderId}, Error={ex}"
                );
            }

            m_objLogger?.WriteLog(
                $"GetCalendarFolders: Completed. userId={userId}, totalFolders={folders.Count}"
            );

            return folders;
        }
        /// <summary>
        /// Validates the user and name, then saves a new folder with class IPF.Appointment under
        /// the given parent or, when none is given, the Calendar root resolved through
        /// impersonation. Returns the server-assigned FolderId, or null on any failure. When the
        /// folder already exists it logs a warning, returns null, and leaves the server message in
        /// error.
        /// </summary>
        public FolderId CreateCalendarFolder(
            string parentFolderId,
            string displayName,
            string userSmtp,
            ref string error)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(userSmtp))
                {
                    error = "User SMTP is required.";
                    return null;
                }

                if (string.IsNullOrWhiteSpace(displayName))
                {
                    error = "Display name cannot be empty.";
                    return null;
                }

                // Force user-specific EWS service
                _service = GetOrRefreshService(userSmtp, ref error);
                if (_service == null)
                    return null;

                FolderId parentId = string.IsNullOrEmpty(parentFolderId)
                    ? new FolderId(WellKnownFolderName.Calendar)
                    : new FolderId(parentFolderId);

                var newFolder = new Folder(_service)
                {
                    DisplayName = displayName,
                    FolderClass = "IPF.Appointment"
                };

                // This overload takes an action and reports success as a bool; on failure, error
                // holds the last message.
                bool success = RetryHelper.ExecuteWithRetryEWS(
      () =>
      {
          newFolder.Save(parentId);
      },
      ref error,
      m_objLogger,
      m_ctrl
  );

                // Handle folder-exists gracefully
                if (!success && IsFolderExistsError(error))
                {
                    m_objLogger?.WriteLog(
                        "[WARN] Calendar folder already exists: " + displayName);
                    return null;
                }

                // Any failure not recognised as folder-exists is logged as an error before
                // returning null.
                if (!success)
                {
                    m_objLogger?.WriteLog(
                        "[ERROR] CreateCalendarFolder failed. user=" + userSmtp + ", err=" + error);
                    return null;
                }

                m_objLogger?.WriteLog(
                    "[SUCCESS] Calendar folder created. name=" + displayName +
                    ", id=" + newFolder.Id?.UniqueId);

                // Save fills in newFolder.Id, so the id is only available after a successful save.
                return newFolder.Id;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog(
                    "[ERROR] CreateCalendarFolder exception. user=" + userSmtp + ", err=" + ex.Message);
                return null;
            }
        }

        // ✅ FolderExists-safe check
        private static bool IsFolderExistsError(string err)
        {
            // Case-insensitive substring match against four markers, and any one is enough. For
            // example, "The remote server returned an error: (409) Conflict." matches on both
            // "409" and "Conflict", and a message containing "already exists" matches on that
            // phrase. Any message containing "409" anywhere matches. Null or empty gives false.
            return !string.IsNullOrEmpty(err) &&
                   (err.IndexOf("ErrorFolderExists", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    err.IndexOf("already exists", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    err.IndexOf("Conflict", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    err.IndexOf("409", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Binds one appointment by its unique id, loading first-class properties with an HTML
        /// body. An empty id or user returns null with error left empty. Service or bind failure
        /// returns null with error set. On an exception it returns whatever was bound before it,
        /// and error holds the message.
        /// </summary>
        public Appointment getEventContent(string UserSmtp, string eventId, ref string error)
        {
            error = string.Empty;
            Appointment appointmentContent = null;
            try
            {
                // Validate parameters
                if (string.IsNullOrWhiteSpace(eventId))
                {
                    m_objLogger?.WriteLog($"getEventContent: eventId is empty for user {UserSmtp}");
                    return appointmentContent;
                }
                if (string.IsNullOrWhiteSpace(UserSmtp))
                {
                    m_objLogger?.WriteLog($"getEventContent: UserSmtp is empty for eventId {eventId}");
                    return appointmentContent;
                }

                // ✅ Ensure service is tied to this user’s mailbox
                _service = GetOrRefreshService(UserSmtp, ref error);
                if (_service == null)
                    return null;

                // ✅ Request full body and needed properties up-front
                var propertySet = new PropertySet(BasePropertySet.FirstClassProperties)
                {
                    RequestedBodyType = BodyType.HTML
                };

                // Retry bind in case of transient failures
                appointmentContent = RetryHelper.ExecuteWithRetryEWS(() =>
                {
                    return Appointment.Bind(_service, new ItemId(eventId), propertySet);
                }, ref error, m_objLogger, m_ctrl);

                // A null result means every retry failed; error then holds the last failure
                // message.
                if (appointmentContent == null)
                {
                    m_objLogger?.WriteLog($"[ERROR] getEventContent: Appointment bind failed for EventId: {eventId}. Error: {error}");
                    return null;
                }

                m_objLogger?.WriteLog($"getEventContent: Appointment bound successfully. EventId={eventId}, Subject={appointmentContent.Subject}");

                return appointmentContent;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return appointmentContent;
            }
        }
        /// <summary>
        /// Builds a new appointment on the target user's service by copying fields one by one from
        /// the source, then saves it without sending invitations. Each source read goes through
        /// Bind, so properties missing from the loaded set fall back to defaults instead of
        /// aborting the copy. Attendees, categories and attachments are added one at a time, and a
        /// failing one is only logged. Returns the new item's unique id, or null on failure.
        /// </summary>
        public string CreateAppointmentInTarget(
            Appointment sourceAppointment,
            FolderId targetFolderId,
            string targetUserSmtp,
            ref string error)
        {
            // ---------------------------------------------------------------------
            // Local validator for Exchange date/time
            // ---------------------------------------------------------------------
            bool IsValidDate(DateTime date)
            {
                // Both bounds are exclusive. A date of exactly 1970-01-01 00:00, MinValue,
                // MaxValue, or anything from 4500-01-01 on is rejected. The matching Start or End
                // is then left unset on the new appointment.
                return date != DateTime.MinValue &&
                       date != DateTime.MaxValue &&
                       date > new DateTime(1970, 1, 1) &&
                       date < new DateTime(4500, 1, 1);
            }

            // Cleared first so that a later non-empty error reflects only this call.
            error = string.Empty;

            try
            {
                if (sourceAppointment == null)
                {
                    error = "Source appointment is null.";
                    return null;
                }

                if (string.IsNullOrWhiteSpace(targetUserSmtp))
                {
                    error = "Target user is required.";
                    return null;
                }

                // -------------------------------
                // SAFE impersonation service
                // -------------------------------
                _service = GetOrRefreshService(targetUserSmtp, ref error);
                if (_service == null)
                    return null;

                // -------------------------------
                // Resolve target folder safely
                // -------------------------------
                FolderId targetFolderIdResolved =
                    targetFolderId ??
                    new FolderId(WellKnownFolderName.Calendar);

                // -------------------------------
                // Build new appointment safely
                // -------------------------------
                var newAppointment = new Appointment(_service);

                // ---------------------------
                // Core fields
                // ---------------------------
                newAppointment.Subject = Bind(() => sourceAppointment.Subject, "No Subject");
                // Without a loaded body, the copy gets an empty body rather than none.
                newAppointment.Body = Bind(() => sourceAppointment.Body, new MessageBody(string.Empty));
                newAppointment.Importance = Bind(() => sourceAppointment.Importance, Importance.Normal);
                newAppointment.Sensitivity = Bind(() => sourceAppointment.Sensitivity, Sensitivity.Normal);

                newAppointment.IsAllDayEvent = Bind(() => sourceAppointment.IsAllDayEvent, false);
                newAppointment.Location = Bind(() => sourceAppointment.Location, string.Empty);

                // ---------------------------
                // Start/End (VALIDATED)
                // ---------------------------
                DateTime start = Bind(() => sourceAppointment.Start, DateTime.MinValue);
                // Start and End are validated separately, so a source with a valid start and an
                // unloaded end gets only Start copied.
                if (IsValidDate(start))
                    newAppointment.Start = start;

                DateTime end = Bind(() => sourceAppointment.End, DateTime.MinValue);
                if (IsValidDate(end))
                    newAppointment.End = end;

                // ---------------------------
                // Reminder
                // ---------------------------
                if (Bind(() => sourceAppointment.IsReminderSet, false))
                {
                    newAppointment.IsReminderSet = true;

                    // The fallback of 15 applies only when the value was not loaded. A loaded
                    // value of 0 or less leaves the new appointment's own reminder minutes
                    // unchanged.
                    int reminderMinutes = Bind(() => sourceAppointment.ReminderMinutesBeforeStart, 15);
                    if (reminderMinutes > 0)
                        newAppointment.ReminderMinutesBeforeStart = reminderMinutes;
                }
                else
                    newAppointment.IsReminderSet = false;

                // ---------------------------
                // FreeBusy
                // ---------------------------
                newAppointment.LegacyFreeBusyStatus =
                    Bind(() => sourceAppointment.LegacyFreeBusyStatus,
                         LegacyFreeBusyStatus.Busy);

                // ---------------------------
                // Time zones
                // ---------------------------
                TimeZoneInfo startTz = Bind(() => sourceAppointment.StartTimeZone, null);
                // Time zones are copied only when loaded and non-null, so the new appointment
                // otherwise keeps whatever zone the service assigns.
                if (startTz != null)
                    newAppointment.StartTimeZone = startTz;

                TimeZoneInfo endTz = Bind(() => sourceAppointment.EndTimeZone, null);
                if (endTz != null)
                    newAppointment.EndTimeZone = endTz;

                // ---------------------------
                // Recurrence
                // ---------------------------
                Recurrence recurrence = Bind(() => sourceAppointment.Recurrence, null);
                // Recurrence is assigned only when the source has one, so single occurrences stay
                // non-recurring.
                if (recurrence != null)
                    newAppointment.Recurrence = recurrence;

                // ---------------------------
                // Required Attendees
                // ---------------------------
                AttendeeCollection required = Bind(() => sourceAppointment.RequiredAttendees, null);
                if (required != null)
                {
                    // Each attendee is added inside its own try, so one rejected address is logged
                    // and the rest are still copied.
                    for (int i = 0; i < required.Count; i++)
                    {
                        try
                        {
                            newAppointment.RequiredAttendees.Add(required[i]);
                        }
                        catch (Exception exAtt)
                        {
                            m_objLogger?.WriteLog(
                                "CreateAppointmentInTarget: Failed adding required attendee. Error=" + exAtt.Message
                            );
                        }
                    }
                }

                // ---------------------------
                // Optional Attendees
                // ---------------------------
                AttendeeCollection optional = Bind(() => sourceAppointment.OptionalAttendees, null);
                if (optional != null)
                {
                    for (int i = 0; i < optional.Count; i++)
                    {
                        try
                        {
                            newAppointment.OptionalAttendees.Add(optional[i]);
                        }
                        catch (Exception exAtt)
                        {
                            m_objLogger?.WriteLog(
                                "CreateAppointmentInTarget: Failed adding optional attendee. Error=" + exAtt.Message
                            );
                        }
                    }
                }

                // ---------------------------
                // Categories (Bind to avoid ServiceObjectPropertyException)
                // ---------------------------
                StringList cats = Bind(() => sourceAppointment.Categories, null);
                if (cats != null)
                {
                    foreach (var c in cats)
                    {
                        try
                        {
                            // Blank or whitespace-only category names are skipped.
                            if (!string.IsNullOrWhiteSpace(c))
                                newAppointment.Categories.Add(c);
                        }
                        catch (Exception exCat)
                        {
                            m_objLogger?.WriteLog(
                                "CreateAppointmentInTarget: Failed adding category '" + c + "'. Error=" + exCat.Message
                            );
                        }
                    }
                }

                // ---------------------------
                // Attachments (Bind-protected)
                // ---------------------------
                AttachmentCollection attachments = Bind(() => sourceAppointment.Attachments, null);
                if (attachments != null)
                {
                    // The loop walks the source's collection directly after the Bind check has
                    // confirmed that it is loaded.
                    foreach (var att in sourceAppointment.Attachments)
                    {
                        try
                        {
                            // File attachments without content are loaded from the server when
                            // they have an id. Those without an id are logged and skipped, since
                            // there is nothing to fetch.
                            if (att is FileAttachment fileAtt)
                            {
                                if (fileAtt.Content == null)
                                {
                                    if (!string.IsNullOrEmpty(fileAtt.Id))
                                        fileAtt.Load();
                                    else
                                    {
                                        m_objLogger?.WriteLog(
                                            "Skipped attachment '" + fileAtt.Name + "' — no server ID."
                                        );
                                        continue;
                                    }
                                }

                                // Zero-length content is not copied; no log entry is written for
                                // it.
                                if (fileAtt.Content != null && fileAtt.Content.Length > 0)
                                {
                                    newAppointment.Attachments.AddFileAttachment(fileAtt.Name, fileAtt.Content);
                                }
                            }
                            else if (att is ItemAttachment itemAtt)
                            {
                                // Item attachments are loaded with their MIME content and added
                                // to the new appointment as attached messages.
                                if (!string.IsNullOrEmpty(itemAtt.Id))
                                    itemAtt.Load(ItemSchema.MimeContent);

                                // Item attachments are recreated as email-message attachments
                                // carrying the loaded MIME content. When no MIME content is
                                // available, the attachment is dropped without a log entry.
                                if (itemAtt.Item?.MimeContent != null)
                                {
                                    var newItemAtt = newAppointment.Attachments.AddItemAttachment<EmailMessage>();
                                    newItemAtt.Name = itemAtt.Name;
                                    newItemAtt.Item.MimeContent = itemAtt.Item.MimeContent;
                                }
                            }
                        }
                        catch (Exception exAtt)
                        {
                            // One failing attachment is logged by name and the others continue.
                            m_objLogger?.WriteLog(
                    "Failed processing attachment '" + att.Name + "': " + exAtt.Message
                );
                        }
                    }
                }

                // -------------------------------
                // Save to target mailbox
                // -------------------------------
                bool success = RetryHelper.ExecuteWithRetryEWS(
      () =>
      {
          // SendToNone stores the appointment in the target folder without mailing any attendee.
          newAppointment.Save(targetFolderIdResolved, SendInvitationsMode.SendToNone);
      },
      ref error,
      m_objLogger,
      m_ctrl
  );

                if (!success)
                {
                    m_objLogger?.WriteLog(
                        "[ERROR] CreateAppointmentInTarget: Save failed. user=" + targetUserSmtp + ", Error=" + error
                    );
                    return null;
                }
                // The id is populated by the save; if it is absent the method returns null even
                // after a successful save.
                string newId = newAppointment.Id?.UniqueId;

                m_objLogger?.WriteLog(
                    "CreateAppointmentInTarget: Success. NewId=" + newId + ", user=" + targetUserSmtp
                );

                return newId;
            }
            catch (Exception ex)
            {
                // Any unexpected exception leaves nothing saved from this point and returns null
                // with the message in error.
                error = ex.Message;

                m_objLogger?.WriteLog(
                    String.Format(
                        "CreateAppointmentInTarget: Exception. user={0}, Error={1}",
                        targetUserSmtp,
                        ex)
                );

                return null;
            }
        }


        /// <summary>
        /// Converts an Aspose MAPI calendar item into an EWS Appointment using the service cached
        /// by the previous call, then hands it to CreateAppointmentInTarget, which switches the
        /// service to the target user. Returns the new id, or null; a non-empty error after the
        /// copy is logged but the id is still returned.
        /// </summary>
        public string CreateAppointmentMapiInTarget(Aspose.Email.Mapi.MapiCalendar sourceAppointment, FolderId targetFolderId, string targetUserSmtp, ref string error)
        {
            error = string.Empty;
            try
            {
                Appointment newAppointment = MapiToEwsConverter.ConvertToEwsAppointment(_service, sourceAppointment, m_objLogger);
                string newId = CreateAppointmentInTarget(newAppointment, targetFolderId, targetUserSmtp, ref error);
                // Failure is judged by the error text, not by a null id, because
                // CreateAppointmentInTarget sets error on every failure path.
                if (!string.IsNullOrEmpty(error))
                {
                    m_objLogger?.WriteLog($"CreateAppointmentInTarget: [ERROR]. user={targetUserSmtp}, Error={error}");
                }
                return newId;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog(String.Format("CreateAppointmentInTarget: Exception. user={0}, Error={1}", targetUserSmtp, ex));
                return null;
            }
        }
        /// <summary>
        /// Lists the items of a calendar folder, 100 per request, keeping only those that are
        /// Appointment instances. It returns null when no service can be obtained or when any page
        /// fails, discarding pages already read. On an exception it returns the events gathered so
        /// far, with error set.
        /// </summary>
        public List<CalendarEvent> GetCalendarEventsItem(string userId, string calendarId, ref string error)
        {
            error = string.Empty;
            var calendarEvents = new List<CalendarEvent>();

            try
            {
                _service = GetOrRefreshService(userId, ref error);
                if (_service == null)
                    return null;

                FolderId targetFolderId = string.IsNullOrEmpty(calendarId)
                    ? new FolderId(WellKnownFolderName.Calendar, new Mailbox(userId))
                    : new FolderId(calendarId);

                int pageSize = 100;
                int offset = 0;
                bool moreItems = true;

                while (moreItems)
                {
                    // Requesting only the id and subject keeps each page small; no other
                    // appointment property is loaded on these items.
                    var view = new ItemView(pageSize, offset)
                    {
                        PropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject)
                    };

                    FindItemsResults<Microsoft.Exchange.WebServices.Data.Item> results = RetryHelper.ExecuteWithRetryEWS(
                        () =>
                        {
                            FindItemsResults<Microsoft.Exchange.WebServices.Data.Item> findResults =
                                _service.FindItems(targetFolderId, view);

                            m_objLogger?.WriteLog(
                                $"GetCalendarEventsItem: FindItems returned {findResults?.Items?.Count ?? 0} items for user {userId}");

                            return findResults;
                        },
                        ref error,
                        m_objLogger,
                        m_ctrl
                    );

                    // Unlike the exception path, a failed page returns null rather than a partial
                    // list.
                    if (results == null)
                    {
                        m_objLogger?.WriteLog(
                            $"[ERROR] GetCalendarEventsItem: FindItems failed. FolderId={targetFolderId}, userId={userId}, Error={error}");
                        return null;
                    }

                    // ✅ Add items for this page
                    foreach (Microsoft.Exchange.WebServices.Data.Item item in results.Items)
                    {
                        try
                        {
                            // Items of any other type in the folder are skipped without logging.
                            if (item is Appointment appointment)
                            {
                                calendarEvents.Add(new CalendarEvent
                                {
                                    Id = appointment.Id.UniqueId,
                                    Subject = appointment.Subject
                                });
                            }
                        }
                        catch (Exception exItem)
                        {
                            m_objLogger?.WriteLog(
                                $"GetCalendarEventsItem: Error processing item with Id={item.Id?.UniqueId}. Error: {exItem}");
                        }
                    }
                    // The count logged is the whole page, including items that were skipped as
                    // non-appointments.
                    m_objLogger?.WriteLog(
                        $"GetCalendarEventsItem: Processed page, added {results.Items.Count} items, total so far {calendarEvents.Count}");

                    // ✅ Pagination check
                    moreItems = results.MoreAvailable;
                    // As in folder listing, the next offset is taken from the server's
                    // NextPageOffset.
                    if (moreItems)
                        offset = results.NextPageOffset.GetValueOrDefault();
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog(
                    $"GetCalendarEventsItem: Exception. userId={userId}, calendarId={calendarId}, Error={ex}");
            }

            m_objLogger?.WriteLog(
                $"GetCalendarEventsItem: Completed. userId={userId}, calendarId={calendarId}, totalItems={calendarEvents.Count}");

            return calendarEvents;
        }
        // Returns the fallback value when the property is not loaded
        internal static T Bind<T>(Func<T> getter, T fallback = default(T))
        {
            // Only ServiceObjectPropertyException, raised when a property was not in the loaded
            // set, maps to the fallback; any other exception propagates to the caller's catch. For
            // example, Bind(() => appt.Subject, "No Subject") returns "No Subject" when Subject
            // was not loaded, but returns null if Subject was loaded and is null.
            try
            {
                return getter();
            }
            catch (ServiceObjectPropertyException)
            {
                return fallback;
            }
        }
    }


}
