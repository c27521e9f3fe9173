using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using Himsa.Noah.Modules;

namespace ZalneLor
{
    /// <summary>
    /// Our connection to NOAH: the Noah Module API handle plus the details NOAH handed us
    /// when it launched the module.
    /// </summary>
    internal sealed class NoahSession : IDisposable
    {
        /// <summary>Everything NOAH handed over when it launched the module.</summary>
        public NoahLaunchContext LaunchContext { get; private set; }

        /// <summary>Raised when NOAH switches to another patient.</summary>
        public event EventHandler PatientChanged;

        /// <summary>
        /// Raised when NOAH asks us to close. BelvaDex must stop the measurement task and close
        /// its window.
        /// </summary>
        public event EventHandler DisconnectRequestedByNoah;

        public bool IsConnected { get { return _connected; } }

        /// <summary>
        /// Set when connecting was refused because another copy of this module already holds
        /// the NOAH module slot. The previous copy may still be shutting down, so the caller
        /// can wait and try again instead of treating this refusal as final.
        /// </summary>
        public bool LastConnectRefusedBecauseAnotherCopyIsConnected { get; private set; }

        /// <summary>
        /// Connects - and keeps trying until a deadline while another copy of this module
        /// is the only reason NOAH will not take us.
        ///
        /// Every other refusal still returns straight away - only an "another copy holds the
        /// slot" answer means waiting can help.
        /// </summary>
        public static NoahSession ConnectWaitingForOtherCopy(TimeSpan wait, out string refusalReason)
        {
            var deadline = DateTime.UtcNow + wait;
            var attempt = 0;
            for (;;)
            {
                attempt++;
                // Each attempt uses a fresh session, and a failed one is disposed before the next
                // try, so no half-open ModuleAPI is left behind.
                var session = new NoahSession();
                bool connected;
                try
                {
                    connected = session.Connect(out refusalReason);
                }
                catch
                {
                    session.Dispose();
                    throw;
                }

                if (connected)
                {
                    if (attempt > 1)
                        AppLog.Info("NoahSession: connected after waiting for another copy of the module to finish (" +
                                    attempt + " attempts).");
                    return session;
                }

                // The refusal flag is read before Dispose, because only this attempt's answer
                // decides whether waiting can help.
                var otherCopyHoldsTheSlot = session.LastConnectRefusedBecauseAnotherCopyIsConnected;
                session.Dispose();

                // Only the "another copy holds the slot" refusal is retried, every 500 ms, until
                // the deadline. Any other refusal returns at once with its own reason.
                if (otherCopyHoldsTheSlot && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(TimeSpan.FromMilliseconds(500));
                    continue;
                }
                // When the deadline runs out while the other copy still holds the slot, the
                // generic refusal text is replaced with one that gives the wait in whole seconds.
                // For example, a wait of 7.9 s is reported as 7.
                if (otherCopyHoldsTheSlot)
                {
                    refusalReason = "NOAH was still busy with another BelvaDex request after " +
                                    ((int)wait.TotalSeconds) + " seconds.";
                }
                return null;
            }
        }

        private ModuleAPI _moduleApi;
        private CallbackHandler _callbackHandler;
        private bool _connected;
        private static int ConnectedSessionCount;

        internal static bool AnySessionConnected
        {
            // This reads the count shared by every NoahSession in the process, not just this
            // instance's connected state.
            get { return Thread.VolatileRead(ref ConnectedSessionCount) > 0; }
        }

        /// <summary>
        /// While a measurement is running the module must NOT be switched off.
        /// The callback handler answers accordingly.
        /// </summary>
        public bool MeasurementInProgress { get; set; }

        /// <summary>Set once NOAH (or the operator) has asked for the module to go away.</summary>
        public bool DisconnectRequested { get; private set; }

        /// <summary>
        /// Set while NOAH has lost its connection to its database/server and is reconnecting.
        /// </summary>
        public bool ServerConnectionLost { get; private set; }

        /// <summary>
        /// Opens the NOAH module connection.
        /// <paramref name="refusalReason"/> explains what went wrong when this returns false —
        /// it is shown to the operator as-is, so it must make sense without NOAH documentation.
        /// </summary>
        public bool Connect(out string refusalReason)
        {
            refusalReason = null;
            _moduleApi = new ModuleAPI();
            _callbackHandler = new CallbackHandler(this);
            // The launch context has to be read before Connect, because its print flag is passed
            // to NOAH in the Connect call.
            LaunchContext = ReadLaunchContext();

            var result = _moduleApi.Connect(
                NoahModuleRegistration.ModuleId,
                _callbackHandler,
                LaunchContext.IsPrintRequest,
                true);

            AppLog.Info("NoahSession: Connect returned " + result);

            // This flag is overwritten on every Connect, so it always reflects only the latest
            // answer.
            LastConnectRefusedBecauseAnotherCopyIsConnected = result == ConnectRes.MODULE_ALREADY_RUNNING;

            if (result != ConnectRes.NO_ERROR)
            {
                refusalReason = DescribeRefusal(result);
                return false;
            }

            // The notification handler is attached only after NOAH accepts the connection.
            // Disconnect detaches it before calling Disconnect on the API.
            _moduleApi.EventPublisher.Notify += OnNoahNotification;
            _connected = true;
            // This static count is shared by all sessions. Every successful Connect is balanced by
            // exactly one decrement in Disconnect.
            Interlocked.Increment(ref ConnectedSessionCount);
            AppLog.Info(string.Format(
                "NoahSession: connected. Editing of older results allowed by NOAH: {0}. NOAH language id: {1}.",
                _moduleApi.EditOldActionsAllowed, _moduleApi.LanguageId));
            return true;
        }

        private static string DescribeRefusal(ConnectRes result)
        {
            switch (result)
            {
                case ConnectRes.MODULE_NOT_REGISTERED:
                    return "NOAH does not have the CyvoVia module registered. Re-run the installer.";
                case ConnectRes.MODULE_ALREADY_RUNNING:
                    return "The CyvoVia module is already running. Use the copy that is already open.";
                case ConnectRes.ANOTHER_MODULE_RUNNED:
                    return "Another measurement module is connected to NOAH. Close it and try again.";
                case ConnectRes.MODULE_IN_DIFFERENT_CATEGORY:
                    return "NOAH did not recognise the module category. Re-run the installer.";
                default:
                    return "NOAH refused the connection (" + result + ").";
            }
        }

        private NoahLaunchContext ReadLaunchContext()
        {
            var context = new NoahLaunchContext();
            try
            {
                var launch = _moduleApi.GetLaunchInfo();
                // A missing launch info, or a failure while reading it, leaves a default context:
                // not launched by NOAH, not printing, no existing action.
                if (launch == null) return context;

                context.IsPrintRequest = launch.Print;
                context.LaunchedByNoah = launch.ModuleId.HasValue;

                if (launch.Action != null)
                {
                    context.ExistingAction = launch.Action;
                    context.DataTypeCode = launch.Action.DataType.Code;
                    context.DataFormat = launch.Action.DataType.Format;
                    context.ActionCreatedUtc = launch.Action.CreateDate;
                }

                AppLog.Info(string.Format(
                    "NoahSession: launch context — launchedByNoah={0}, print={1}, existingAction={2}",
                    context.LaunchedByNoah, context.IsPrintRequest,
                    context.ExistingAction == null
                        ? "none"
                        : string.Format("type {0} format {1} created {2:yyyy-MM-dd}",
                            context.DataTypeCode, context.DataFormat, context.ActionCreatedUtc)));
            }
            catch (Exception ex)
            {
                AppLog.Error("NoahSession: could not read the launch context", ex);
            }
            return context;
        }

        /// <summary>
        /// Returns the patient NOAH is currently oriented to.
        /// </summary>
        public NoahPatient GetCurrentPatient()
        {
            if (!_connected) return null;

            Patient p;
            try
            {
                p = _moduleApi.CurrentPatient;
                // Any failure while reading the patient gives null, the same result as "no patient
                // selected".
                if (p == null) return null;

                return new NoahPatient
                {
                    Guid = p.Guid.ToString("D", CultureInfo.InvariantCulture),
                    PatientNumber = p.Number,
                    FirstName = p.FirstName,
                    LastName = p.LastName,
                    DateOfBirth = p.BirthDate == DateTime.MinValue ? (DateTime?)null : p.BirthDate,
                    Gender = p.Gender,
                    Title = p.Title,
                    Salutation = p.Salutation,
                    MiddleName = p.MiddleName,
                    SsNumber = p.SSNumber,
                    Address1 = p.Address1,
                    Address2 = p.Address2,
                    Address3 = p.Address3,
                    City = p.City,
                    Province = p.Province,
                    PostalCode = p.PostalCode,
                    Country = p.Country,
                    HomeTelephone = p.HomeTelephone,
                    WorkTelephone = p.WorkTelephone,
                    MobileTelephone = p.MobileTelephone,
                    Email = p.Email,
                    Physician = p.Physician,
                    Referral = p.Referral,
                    Insurance1 = p.Insurance1,
                    Insurance2 = p.Insurance2,
                    Other1 = p.Other1,
                    Other2 = p.Other2,
                    IsActive = p.Active != 0,
                    CreatedInNoahUtc = p.CreateDate == DateTime.MinValue ? (DateTime?)null : p.CreateDate,
                    CreatedBy = p.CreatedBy
                };
            }
            catch (Exception ex)
            {
                AppLog.Error("NoahSession: could not read the current patient", ex);
                return null;
            }
        }

        /// <summary>
        /// Marks NOAH's current patient with the identification BelvaDex finds them by later.
        /// Only done while NOAH still has the expected patient selected.
        /// </summary>
        public void StampCurrentPatient(string identification, string expectedPatientGuid)
        {
            // Blank identifications are ignored, because a blank mark could not be looked up
            // again.
            if (!_connected || string.IsNullOrWhiteSpace(identification)) return;

            var current = GetCurrentPatient();
            // The GUID comparison ignores case and surrounding whitespace. A null expected GUID
            // never matches, so nobody is marked without a known target.
            if (current == null ||
                !string.Equals(current.Guid, (expectedPatientGuid ?? string.Empty).Trim(),
                    StringComparison.OrdinalIgnoreCase))
            {
                AppLog.Error("NoahSession: NOAH no longer has the patient whose record is " +
                             identification + " selected, so they were NOT marked (marking now would label somebody else). Pressing CyvoVia on them once marks them.");
                return;
            }

            try
            {
                _moduleApi.PutInfoByPatientID(identification);
                AppLog.Info("NoahSession: marked NOAH's current patient so BelvaDex can select them again later.");
            }
            catch (Exception ex)
            {
                // A failure to mark is logged as information, not returned, because selecting the
                // patient later can still fall back to asking the operator.
                AppLog.Info("NoahSession: could not mark the current patient (" + ex.Message +
                            "); selecting them from BelvaDex later will fall back to asking the operator.");
            }
        }

        /// <summary>
        /// Asks NOAH to open the patient BelvaDex last marked, instead of making the operator
        /// pick them again.
        ///
        /// Returns false when NOAH says no, so the caller falls back to asking.
        /// </summary>
        public bool TrySelectPatientByStamp(string identification, out string reason)
        {
            reason = string.Empty;

            if (!_connected)
            {
                reason = "BelvaDex is not connected to NOAH.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(identification))
            {
                reason = "No identification to look the patient up by.";
                return false;
            }

            try
            {
                int[] ids;
                _moduleApi.GetPatientIDsByInfo(identification, out ids);
                // No matching IDs means the patient was never marked, so there is no point asking
                // NOAH to switch.
                if (ids == null || ids.Length == 0)
                {
                    reason = "BelvaDex has not opened this patient in NOAH before, so NOAH cannot find them from here yet.";
                    return false;
                }

                int bounceResult;
                int lockedByUserId;
                // lockedByUserId is only used in the message when NOAH reports that the patient is
                // locked.
                var result = _moduleApi.SetPatientByInfo(ids, out bounceResult, out lockedByUserId);
                if (result == SwitchPatientRes.NO_ERROR)
                {
                    AppLog.Info("NoahSession: NOAH switched to the patient BelvaDex asked for.");
                    return true;
                }

                reason = DescribeSwitchResult(result, lockedByUserId);
                AppLog.Info("NoahSession: NOAH would not switch patient - " + reason);
                return false;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                AppLog.Info("NoahSession: could not ask NOAH to switch patient - " + ex.Message);
                return false;
            }
        }

        private static string DescribeSwitchResult(SwitchPatientRes result, int lockedByUserId)
        {
            switch (result)
            {
                case SwitchPatientRes.MODULE_NOT_WORK_FOR_NETWORK_USER:
                    return "this NOAH is set up so that modules may not change the selected patient.";
                case SwitchPatientRes.PATIENT_LOCKED:
                    return "the patient is open by another NOAH user (id " + lockedByUserId + ").";
                case SwitchPatientRes.NOT_MODAL:
                    return "another NOAH module refused the change - it may have a test in progress.";
                case SwitchPatientRes.MANY_MODULES_ACTIVE:
                    return "too many NOAH modules are running.";
                case SwitchPatientRes.PATIENT_ALREADY_SWITCH:
                    return "NOAH is already changing patient.";
                case SwitchPatientRes.EMPTY_PATIENTS_LIST:
                    return "NOAH did not return a patient.";
                default:
                    return "NOAH reported " + result.ToString() + ".";
            }
        }

        public Himsa.Noah.Modules.Action FindAction(int actionId)
        {
            // Action IDs that are zero or negative are never looked up.
            if (actionId <= 0) return null;

            try
            {
                // The module's own action collection is searched first. Only after that are the
                // current patient's sessions searched.
                var direct = SearchCollection(_moduleApi.ActionCollection, actionId);
                if (direct != null) return direct;

                /* Otherwise look through the actions of the current patient's sessions. */
                var patient = _moduleApi.CurrentPatient;
                if (patient != null && patient.Sessions != null)
                {
                    foreach (var session in patient.Sessions)
                    {
                        if (session == null) continue;
                        var found = SearchCollection(session.Actions, actionId);
                        if (found != null) return found;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("NoahSession: looking for action " + actionId + " failed", ex);
                return null;
            }

            AppLog.Error("NoahSession: NOAH asked for action " + actionId + " but it could not be found.");
            return null;
        }

        private static Himsa.Noah.Modules.Action SearchCollection(System.Collections.IEnumerable actions, int actionId)
        {
            if (actions == null) return null;
            foreach (var item in actions)
            {
                // Items that are not Actions are skipped, not cast, so a mixed collection cannot
                // throw here.
                var action = item as Himsa.Noah.Modules.Action;
                if (action != null && action.Id == actionId) return action;
            }
            return null;
        }

        /// <summary>
        /// NoteIds that NOAH already holds completely, on the patient NOAH currently has
        /// selected. Tests that are only partly in NOAH are left out so they are offered again.
        /// Returns null when NOAH could not be asked.
        /// </summary>
        public HashSet<string> GetNoteIdsAlreadyInNoah()
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var parts = GetPartsAlreadyInNoah();
            // Null means NOAH could not be asked. That null is passed on, not turned into an empty
            // set, so callers never read it as "nothing is in NOAH yet".
            if (parts == null) return null;

            var partial = 0;
            foreach (var pair in parts)
            {
                // Partly stored tests are left out of the set, so they are offered again and the
                // missing parts can be sent.
                if (pair.Value.IsComplete) result.Add(pair.Key);
                else partial++;
            }
            if (partial > 0)
                AppLog.Info("NoahSession: " + partial + " test(s) are only PARTLY in NOAH and will be offered again so the missing part(s) can be sent (V-B4).");
            return result;
        }

        /// <summary>
        /// What NOAH already holds, part by part, for the patient it has selected.
        /// 
        /// One BelvaDex test can be several NOAH actions. Returns null when NOAH cannot be
        /// asked at all: callers treat that as "ask about none of them" rather than
        /// "none of them are there".
        /// </summary>
        public Dictionary<string, NotePartsInNoah> GetPartsAlreadyInNoah()
        {
            // The NoteId keys compare case-insensitively, in line with the set built from them.
            var parts = new Dictionary<string, NotePartsInNoah>(StringComparer.OrdinalIgnoreCase);
            if (!_connected) return null;

            try
            {
                var patient = _moduleApi.CurrentPatient;
                // When no patient or no sessions are present, the result is an empty dictionary,
                // not null, because NOAH was reachable.
                if (patient == null || patient.Sessions == null) return parts;

                foreach (var session in patient.Sessions)
                {
                    if (session == null || session.Actions == null) continue;

                    /* The link is stored as UTF-8 JSON in the action's private data. */
                    foreach (var action in session.Actions)
                    {
                        if (action == null) continue;
                        string noteId;
                        HashSet<short> plannedDataTypes;
                        if (!TryReadLink(action, out noteId, out plannedDataTypes)) continue;

                        NotePartsInNoah held;
                        // Several actions can carry the same NoteId because one test can be split
                        // into several NOAH actions. Their data types and plans are merged into
                        // one entry, matched case-insensitively.
                        if (!parts.TryGetValue(noteId, out held))
                        {
                            held = new NotePartsInNoah();
                            parts.Add(noteId, held);
                        }
                        // An action without a DataType still counts towards its test, but it marks
                        // the test as having an unreadable part.
                        if (action.DataType != null)
                            held.StoredDataTypes.Add(action.DataType.Code);
                        else
                        {
                            held.MarkUnreadablePart();
                        }
                        held.AddPlanned(plannedDataTypes);
                    }
                }

                AppLog.Info("NoahSession: NOAH already holds " + parts.Count + " measurement(s) sent from BelvaDex for this patient.");
            }
            catch (Exception ex)
            {
                AppLog.Error("NoahSession: could not read what NOAH already holds for this patient - " + ex.Message);
                return null;
            }

            return parts;
        }

        private static bool TryReadLink(Himsa.Noah.Modules.Action action, out string noteId,
                                        out HashSet<short> plannedDataTypes)
        {
            noteId = null;
            plannedDataTypes = null;
            try
            {
                // Any failure while reading or decoding the private data is treated as "not one of
                // our links", so a foreign action never stops the scan.
                var raw = action.GetPrivateData();
                if (raw == null || raw.Length == 0) return false;
                return TryParseLinkText(Encoding.UTF8.GetString(raw), out noteId, out plannedDataTypes);
            }
            catch (Exception)
            {
                /* An action without a readable link of ours is simply not ours. */
                return false;
            }
        }

        /// <summary>
        /// Reads the link text this module stores in an action's private data.
        /// 
        /// The NoteId is required: text without it is never taken as a link.
        /// </summary>
        internal static bool TryParseLinkText(string text, out string noteId,
                                              out HashSet<short> plannedDataTypes)
        {
            noteId = null;
            plannedDataTypes = null;

            // The marker string must appear somewhere in the text, in any case. Private data
            // without it is never treated as one of our links.
            if (string.IsNullOrEmpty(text) || text.IndexOf("belvadex-noah-link", StringComparison.OrdinalIgnoreCase) < 0)
                return false;

            noteId = ReadLinkStringField(text, "noteId");
            if (string.IsNullOrEmpty(noteId)) return false;

            var plannedText = ReadLinkStringField(text, "plannedParts");
            if (!string.IsNullOrEmpty(plannedText))
            {
                var planned = new HashSet<short>();
                // The planned parts are a comma-separated list of short integers, for example
                // "3,4" gives {3, 4}. A value outside the short range fails to parse just like
                // text does.
                foreach (var part in plannedText.Split(','))
                {
                    short typeCode;
                    if (!short.TryParse(part.Trim(), NumberStyles.Integer,
                                        CultureInfo.InvariantCulture, out typeCode))
                    {
                        /* One bad entry invalidates the whole list. */
                        planned = null;
                        break;
                    }
                    planned.Add(typeCode);
                }
                // An invalid or empty list leaves plannedDataTypes null, so the test is judged by
                // the shape of its stored types instead.
                if (planned != null && planned.Count > 0) plannedDataTypes = planned;
            }
            // A link with a NoteId is accepted even when its planned-parts list was unusable.
            return true;
        }

        private static string ReadLinkStringField(string text, string key)
        {
            // This is a plain text search, not a JSON parse. It finds the first "key":" in the
            // text and only works when there is no whitespace around the colon and the value is a
            // string without escaped quotes.
            var marker = "\"" + key + "\":\"";
            var start = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (start < 0) return null;
            start += marker.Length;
            var end = text.IndexOf('"', start);
            // With no closing quote, IndexOf returns -1, which is less than start, so a cut-off
            // value is rejected.
            if (end < start) return null;
            var value = text.Substring(start, end - start).Trim();
            // A value that is only whitespace counts as absent.
            return value.Length == 0 ? null : value;
        }

        /// <summary>
        /// Stores one measurement in NOAH as a new action.
        /// </summary>
        public NoahWriteResult AddMeasurement(byte[] publicData,
                                              short dataTypeCode,
                                              short dataFormat,
                                              string description,
                                              byte[] previewJpeg,
                                              byte[] privateData,
                                              DateTime measuredUtc)
        {
            if (!_connected) return NoahWriteResult.Failed("Not connected to NOAH.");
            if (publicData == null || publicData.Length == 0)
                return NoahWriteResult.Failed("There was no measurement data to send.");

            Session session;
            try
            {
                session = _moduleApi.CurrentSession;
            }
            catch (Exception ex)
            {
                AppLog.Error("NoahSession: NOAH's current session could not be read", ex);
                return NoahWriteResult.Failed("NOAH did not provide a session to file the results in.");
            }
            // A missing session or action list is reported to the operator as a step they can
            // take, not as an exception.
            if (session == null || session.Actions == null)
                return NoahWriteResult.Failed(
                    "NOAH has no open session for this patient, so there is nowhere to file the results. Open the patient in NOAH and try again.");

            try
            {
                var action = new Himsa.Noah.Modules.Action
                {
                    Description = description,
                    ActionGroup = measuredUtc == default(DateTime) ? DateTime.Now : measuredUtc.ToLocalTime(),
                    DataType = new DataType
                    {
                        Code = dataTypeCode,
                        Format = dataFormat,
                        FormatExt = 0
                    }
                };

                action.SetPublicData(publicData);
                // Empty private data is not set at all, so the action carries no link. Such an
                // action is then not recognised as ours by GetPartsAlreadyInNoah.
                if (privateData != null && privateData.Length != 0) action.SetPrivateData(privateData);
                try
                {
                    // Validation runs before the preview is attached and before the action is
                    // added, so rejected data never reaches the session.
                    action.ValidateData();
                }
                catch (Exception ex)
                {
                    /* Make the failure specific so the operator has something to report. */
                    AppLog.Error(string.Format(
                        "NoahSession: NOAH rejected the data for type {0} format {1}", dataTypeCode, dataFormat), ex);
                    return NoahWriteResult.Failed("NOAH would not accept the measurement: " + ex.Message);
                }

                // The preview is optional. If it is refused, only the preview is dropped, and the
                // measurement is still stored.
                if (previewJpeg != null && previewJpeg.Length != 0)
                {
                    try
                    {
                        action.SetFastView(new FastView
                        {
                            Data = previewJpeg,
                            Format = FastViewDataFormat.JPEG
                        });
                    }
                    catch (Exception ex)
                    {
                        /* A bad preview must not lose the measurement — store without it and say so. */
                        AppLog.Error("NoahSession: the preview image was refused; storing without it", ex);
                    }
                }

                // The action ID comes from NOAH when the action is added to the session. A success
                // result carries that ID, and a failure result has ActionId 0.
                var actionId = session.Actions.Add(action);
                AppLog.Info(string.Format(
                    "NoahSession: stored measurement as NOAH action {0} (type {1}, format {2}).",
                    actionId, dataTypeCode, dataFormat));
                return NoahWriteResult.Succeeded(actionId);
            }
            catch (Exception ex)
            {
                AppLog.Error("NoahSession: storing the measurement failed", ex);
                return NoahWriteResult.Failed(AppLog.DescribeException(ex));
            }
        }

        private void OnNoahNotification(object sender, EventArgs eventArguments)
        {
            var args = eventArguments as NotifyEventArgs;
            if (args == null) return;

            var notification = args.Notification;
            switch (notification)
            {
                // Both notifications are handled as a request to go away. The flag is set before
                // the event is raised, so handlers already see it.
                case NotificationType.NOTIFY_NOAH_DISCONNECT:
                case NotificationType.NOTIFY_MODULE_DISABLED:
                    AppLog.Info("NoahSession: NOAH asked the module to disconnect.");
                    DisconnectRequested = true;
                    RaiseDisconnectRequested();
                    break;
                case NotificationType.NOTIFY_PATIENT_CHANGED:
                    AppLog.Info("NoahSession: NOAH changed the active patient.");
                    RaisePatientChanged();
                    break;
                case NotificationType.NOTIFY_SWITCH_PATIENT_CANCELED:
                    AppLog.Info("NoahSession: the patient switch NOAH proposed was cancelled.");
                    break;
                // A lost connection and a dropped connection both set the same flag. Only the
                // restored notification clears it.
                case NotificationType.NOTIFY_NOAH_SERVER_CONNECTION_LOST:
                    AppLog.Error("NoahSession: the connection to the NOAH server was lost.");
                    ServerConnectionLost = true;
                    break;
                case NotificationType.NOTIFY_NOAH_SERVER_CONNECTION_DOWN:
                    AppLog.Info("NoahSession: the NOAH server connection dropped; NOAH is reconnecting.");
                    ServerConnectionLost = true;
                    break;
                case NotificationType.NOTIFY_NOAH_SERVER_CONNECTION_RESTORED:
                    AppLog.Info("NoahSession: the NOAH server connection is back.");
                    ServerConnectionLost = false;
                    break;
                default:
                    AppLog.Info("NoahSession: NOAH notification " + args.Notification);
                    break;
            }
        }

        private void RaisePatientChanged()
        {
            // The handler is copied to a local first, so an unsubscribe on another thread between
            // the check and the call cannot leave a null to invoke.
            var handler = PatientChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void RaiseDisconnectRequested()
        {
            var handler = DisconnectRequestedByNoah;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Closes the NOAH connection. The connected flag is always reset, or the next
        /// Connect() would be refused with MODULE_ALREADY_RUNNING.
        /// </summary>
        public void Disconnect()
        {
            // Disconnect does nothing unless connected, so calling it again, or from Dispose after
            // a failed Connect, never decrements the shared count twice.
            if (!_connected) return;
            try
            {
                _moduleApi.EventPublisher.Notify -= OnNoahNotification;
                _moduleApi.Disconnect();
                AppLog.Info("NoahSession: disconnected from NOAH.");
            }
            catch (Exception ex)
            {
                AppLog.Error("NoahSession: disconnecting from NOAH failed", ex);
            }
            finally
            {
                _connected = false;
                Interlocked.Decrement(ref ConnectedSessionCount);
            }
        }

        public void Dispose()
        {
            Disconnect();
            // The API is disposed even when Connect never succeeded, because Connect creates it
            // before asking NOAH.
            IDisposable api = _moduleApi;
            if (api != null)
            {
                try
                {
                    api.Dispose();
                }
                catch (Exception ex)
                {
                    AppLog.Error("NoahSession: disposing the NOAH API failed", ex);
                }
            }
            _moduleApi = null;
        }

        /// <summary>
        /// NOAH calls back into the module from its own threads.
        /// The session reference is captured at construction.
        /// </summary>
        private sealed class CallbackHandler : MarshalByRefObject, ICallbackHandler
        {
            private readonly NoahSession _session;

            public CallbackHandler(NoahSession session)
            {
                _session = session;
            }

            /// <summary>
            /// Returning null gives this remote object an unlimited lifetime, so NOAH's callbacks
            /// keep reaching it for as long as the session lives.
            /// </summary>
            public override object InitializeLifetimeService() { return null; }

            public bool CanSwitchPatient()
            {
                // NOAH's callbacks arrive on NOAH's own threads. They only read
                // MeasurementInProgress, and the answer is "no" while a measurement runs.
                var ok = !_session.MeasurementInProgress;
                AppLog.Info("NoahSession: NOAH asked whether the patient may be switched — answering " +
                            (ok ? "yes." : "no, a measurement is in progress."));
                return ok;
            }

            public bool AcceptToDisconnect()
            {
                var ok = !_session.MeasurementInProgress;
                AppLog.Info("NoahSession: NOAH asked to disconnect the module — answering " +
                            (ok ? "yes." : "no, a measurement is in progress."));
                // DisconnectRequested is set only when the disconnect is agreed to. A refusal
                // leaves the session running.
                if (ok) _session.DisconnectRequested = true;
                return ok;
            }
        }
    }

    /// <summary>What NOAH told us about the launch that brought us up.</summary>
    internal sealed class NoahLaunchContext
    {
        public bool LaunchedByNoah { get; set; }
        public bool IsPrintRequest { get; set; }
        public short DataTypeCode { get; set; }
        public short DataFormat { get; set; }
        public DateTime ActionCreatedUtc { get; set; }
        public Himsa.Noah.Modules.Action ExistingAction { get; set; }

        /// <summary>True when NOAH asked us to display an existing measurement rather than record a new one.</summary>
        public bool IsViewRequest
        {
            // Any action handed over at launch makes this a view request, whatever its data type.
            get { return ExistingAction != null; }
        }
    }

    /// <summary>Outcome of writing one measurement into NOAH.</summary>
    internal sealed class NoahWriteResult
    {
        public bool Success { get; private set; }
        public int ActionId { get; private set; }
        public string Reason { get; private set; }

        public static NoahWriteResult Succeeded(int actionId)
        {
            return new NoahWriteResult { Success = true, ActionId = actionId };
        }

        public static NoahWriteResult Failed(string reason)
        {
            return new NoahWriteResult { Success = false, Reason = reason };
        }
    }

    /// <summary>
    /// What NOAH already holds for one BelvaDex test.
    /// </summary>
    internal sealed class NotePartsInNoah
    {
        public readonly HashSet<short> StoredDataTypes = new HashSet<short>();

        /// <summary>
        /// The data types this test has to be - unioned over every action of it. Null when
        /// no plan was stored (or it was unreadable): that test is then judged by its own shape.
        /// </summary>
        public HashSet<short> PlannedDataTypes { get; private set; }

        public void AddPlanned(HashSet<short> planned)
        {
            // An empty or missing plan never clears one already gathered from another action of
            // the same test. Plans only grow by union.
            if (planned == null || planned.Count == 0) return;
            if (PlannedDataTypes == null) PlannedDataTypes = new HashSet<short>();
            PlannedDataTypes.UnionWith(planned);
        }

        /// <summary>
        /// True when an action of ours was found whose data type NOAH will not report.
        /// </summary>
        public bool UnreadablePartSeen { get; private set; }

        public void MarkUnreadablePart()
        {
            // The log line is written only the first time for this test, but the flag is set every
            // time.
            if (!UnreadablePartSeen)
                AppLog.Error("NoahSession: a BelvaDex action in NOAH has no readable data type; its test is treated as complete and not sent again.");
            UnreadablePartSeen = true;
        }

        /// <summary>
        /// True when NOAH holds every part this test has to have. Without a plan, the test
        /// is judged by which data types are stored.
        /// </summary>
        public bool IsComplete
        {
            // One action of ours without a readable data type makes the whole test count as
            // complete. This means a test that cannot be judged is never sent again, rather than
            // possibly being sent twice.
            get { return UnreadablePartSeen || IsCompleteFor(StoredDataTypes, PlannedDataTypes); }
        }

        internal static bool IsCompleteFor(ICollection<short> stored, ICollection<short> planned)
        {
            // Nothing stored is never complete, whatever the plan says.
            if (stored == null || stored.Count == 0) return false;

            // A stored plan takes precedence over the shape rules. Every planned type must be
            // stored, and stored types beyond the plan are ignored. For example, planned {3, 4}
            // with stored {3} is incomplete.
            if (planned != null && planned.Count > 0)
            {
                foreach (var requiredType in planned)
                    if (!stored.Contains(requiredType)) return false;
                return true;
            }

            // Without a stored plan, completeness is judged by the shape of the stored types: a
            // stored type 1 counts as complete on its own, and codes 15 and 16 (or 3 and 4) count
            // only as a pair. For example, {15} alone is incomplete, while {15, 16} is complete.
            if (stored.Contains(Audiogram502.DataTypeCode)) return true;
            if (stored.Contains(Admittance501.LeftDataTypeCode) ||
                stored.Contains(Admittance501.RightDataTypeCode))
                return stored.Contains(Admittance501.LeftDataTypeCode) &&
                       stored.Contains(Admittance501.RightDataTypeCode);
            if (stored.Contains(RealEar500.LeftDataTypeCode) ||
                stored.Contains(RealEar500.RightDataTypeCode))
                return stored.Contains(RealEar500.LeftDataTypeCode) &&
                       stored.Contains(RealEar500.RightDataTypeCode);
            // A stored set that matches none of the shapes above counts as complete, so it is not
            // offered again.
            return true;
        }
    }
}
