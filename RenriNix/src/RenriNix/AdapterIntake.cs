using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace RenriNix
{
    // ------------------------------------------------------------------
    // Launcher mode:
    //   * reads request.json from the exchange folder
    //   * refuses there and then, with a clear status, when BelvaDex is not installed
    //   * files the Patient before BelvaDex is opened at all; the hand-off carries
    //     exactly one request_id
    //   * records the open request, starts the waiting half, and exits at once
    //
    // Waiting half (/await <request_id>):
    //   * waits for a signed-in BelvaDex
    //   * if nobody signs in within the cap: refuse and clear the registry
    //   * if the Patient has not been consumed 120 s after signing in, the request
    //     is refused with the hand-off withdrawn
    //   * when the Patient is consumed but the record is not filed, the request
    //     fails
    //   * once the record is filed it is opened and the request is in progress
    //
    // Return mode (/return <parcel>):
    //   * BelvaDex has handed its open request over in a small parcel
    //   * notes are put into BelvaDex's own standard shape (result.json), a PDF of
    //     the same notes is written as the human copy, and result.json +
    //     status.json are written LAST - so the PDF is already in place when a
    //     watcher sees result.json
    // ------------------------------------------------------------------
    static class IntakeController
    {
        public const string RequestFileName = "request.json";

        /// <summary>
        /// The sign-in wait is capped at 60 minutes. The next two limits apply only after sign-in
        /// and run one after the other.
        /// </summary>
        private const int SignInWaitMinutes = 60;
        private const int DropWaitSeconds = 120;
        private const int RecordWaitSeconds = 30;

        // Named Mutex for intake. The "Global\" prefix makes it visible across
        // sessions.
        private const string IntakeMutexName = @"Global\RenriNix_Intake";

        public static int RunLauncher(string exchangeFolder)
        {
            TestRequestLog.Info("Intake: launched for an exchange folder.");

            if (string.IsNullOrWhiteSpace(exchangeFolder) || !Directory.Exists(exchangeFolder))
            {
                TestRequestLog.Error("Intake: the exchange folder does not exist.");
                // Exit codes: 10 for a folder or status problem, 11 for an invalid request, 12
                // when BelvaDex is missing or refuses the hand-off, 13 for a lock or conflict, 16
                // when the request is already final.
                return ExitCodes.RequestMissing;
            }

            exchangeFolder = Path.GetFullPath(exchangeFolder);
            string requestPath = Path.Combine(exchangeFolder, RequestFileName);

            if (!File.Exists(requestPath))
            {
                StatusFile.Write(exchangeFolder, null, RequestState.Failed, "request.json was not found in the folder.");
                return ExitCodes.RequestMissing;
            }

            List<string> problems = new List<string>();
            string legacyPath;
            TestRequestFile request = TestRequestFile.Read(requestPath, problems, out legacyPath);
            if (request == null)
            {
                StatusFile.Write(exchangeFolder, legacyPath, RequestState.Failed,
                    "request.json is not valid: " + string.Join(" ", problems));
                return ExitCodes.RequestInvalid;
            }

            // A request already resolved is never reopened.
            string existingState = StatusFile.ReadState(exchangeFolder, request.RequestId);
            // Only a final state stops the request. Received or in_progress falls through, so a
            // relaunch of the same request can resume it.
            if (existingState != null && StatusFile.IsFinal(existingState))
            {
                TestRequestLog.Info("Intake: request " + request.RequestId + " is already " + existingState + "; not reopened (exit 16).");
                return ExitCodes.AlreadyFinished;
            }

            // Either an installed executable or a running process is enough to go on.
            if (MosConnection.FindMosExecutable() == null && !MosConnection.IsProcessPresent())
            {
                StatusFile.Write(exchangeFolder, request.RequestId, RequestState.Failed,
                    "BelvaDex is not installed correctly on this PC.");
                return ExitCodes.NotInstalled;
            }

            AppFolderAccess.EnsureFolders();

            Mutex intakeLock;
            try
            {
                // BUILTIN\Users get Synchronize and Modify, so a launcher run under another
                // account in the same group can wait on and release a lock that someone else
                // created.
                MutexSecurity security = new MutexSecurity();
                security.AddAccessRule(new MutexAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    MutexRights.Synchronize | MutexRights.Modify,
                    AccessControlType.Allow));
                bool createdNew;
                // The lock is not taken at creation; ownership comes only from the WaitOne below.
                intakeLock = new Mutex(false, IntakeMutexName, out createdNew, security);
            }
            catch (UnauthorizedAccessException exception)
            {
                // The lock exists under another Windows account and cannot be opened.
                TestRequestLog.Error("Intake: the intake lock could not be opened", exception);
                StatusFile.Write(exchangeFolder, request.RequestId, RequestState.Failed,
                    "Another test request is being started on this PC under another Windows account.");
                return ExitCodes.AnotherRequestOpen;
            }
            using (intakeLock)
            {
                bool hasLock = false;
                try
                {
                    try
                    {
                        hasLock = intakeLock.WaitOne(TimeSpan.FromSeconds(30));
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex is still owned by this thread once the exception is
                        // thrown, so it must be released in the finally like a normal acquisition.
                        hasLock = true; // taken over the lock; keep going
                    }

                    if (!hasLock)
                    {
                        StatusFile.Write(exchangeFolder, request.RequestId, RequestState.Failed,
                            "Another test request is being started on this PC at the same moment.");
                        return ExitCodes.AnotherRequestOpen;
                    }

                    // Everything that reads and writes the open-request registry runs inside the
                    // lock, so two launchers cannot both see an empty registry and both file a
                    // Patient.
                    return ClaimAndFile(exchangeFolder, request);
                }
                finally
                {
                    // ReleaseMutex is called only when the lock is held, because releasing an
                    // unowned mutex throws.
                    if (hasLock)
                    {
                        intakeLock.ReleaseMutex();
                    }
                }
            }
        }

        private static int ClaimAndFile(string exchangeFolder, TestRequestFile request)
        {
            OpenRequest existing;
            try
            {
                existing = OpenRequestRegistry.Read();
            }
            catch
            {
                StatusFile.Write(exchangeFolder, request.RequestId, RequestState.Failed,
                    "BelvaDex could not check whether another request is open on this PC.");
                return ExitCodes.AnotherRequestOpen;
            }

            if (existing != null)
            {
                // Both the request_id and the folder must match before this counts as a resume.
                // The id is compared exactly and the folder path without regard to case.
                bool sameRequest = string.Equals(existing.RequestId, request.RequestId, StringComparison.Ordinal)
                    && string.Equals(existing.ExchangeFolder, exchangeFolder, StringComparison.OrdinalIgnoreCase);
                if (sameRequest)
                {
                    TestRequestLog.Info("Intake: request " + request.RequestId + " is already open - resuming.");
                    // On a resume, nothing is filed again; only another waiting half is started.
                    StartAwait(request.RequestId);
                    return ExitCodes.Accepted;
                }

                // A different request whose folder still exists blocks this one. Only a vanished
                // folder lets it be closed.
                if (Directory.Exists(existing.ExchangeFolder))
                {
                    StatusFile.Write(exchangeFolder, request.RequestId, RequestState.Failed,
                        "Another test request is already open on this PC.");
                    return ExitCodes.AnotherRequestOpen;
                }

                // The opening caller is gone for good: its folder no longer exists.
                // Closing it here is what lets a system that kills an unfinished caller
                // start a fresh request. Its drop may not have been taken yet - withdraw it.
                TestRequestLog.Info("Intake: request " + existing.RequestId + " was abandoned by its caller (folder gone); closing it.");
                // The hand-off is withdrawn before the registry is cleared, because WithdrawDrop
                // only records the withdrawal while that request is still the registered one.
                WithdrawDrop(existing);
                OpenRequestRegistry.Clear(existing.RequestId);
            }

            // status.json is written before the Patient is filed. If the folder is not writable,
            // nothing reaches BelvaDex and there is nothing to withdraw.
            bool statusWritten = StatusFile.Write(exchangeFolder, request.RequestId, RequestState.Received, string.Empty);
            if (!statusWritten)
            {
                TestRequestLog.Error("Intake: status.json cannot be written into the exchange folder; nothing filed.");
                return ExitCodes.RequestMissing;
            }

            // File the Patient before BelvaDex is opened at all: it carries exactly one
            // request_id.
            string recordId;
            string dropPath;
            try
            {
                recordId = PatientDrop.Write(request, out dropPath);
            }
            catch (Exception exception)
            {
                TestRequestLog.Error("Intake: the patient hand-off could not be written", exception);
                StatusFile.Write(exchangeFolder, request.RequestId, RequestState.Failed,
                    "BelvaDex could not take the patient: " + exception.Message);
                return ExitCodes.NotInstalled;
            }

            // The registry is written only after the drop exists, so it always names the drop file
            // that the waiting half and WithdrawDrop look for.
            OpenRequestRegistry.Write(new OpenRequest
            {
                RequestId = request.RequestId,
                ExchangeFolder = exchangeFolder,
                SourceSystem = request.SourceSystem,
                RecordId = recordId,
                OpenedUtc = DateTime.UtcNow,
                State = "received",
                PatientDropFileName = Path.GetFileName(dropPath),
                PatientIndex = request.Patient.PatientIndex,
                TestsToReturn = request.TestsToReturn
            });

            // The launcher returns 0 straight after this; the outcome of the wait is reported only
            // through status.json.
            StartAwait(request.RequestId);
            return ExitCodes.Accepted;
        }

        private static void StartAwait(string requestId)
        {
            try
            {
                string selfPath = Assembly.GetExecutingAssembly().Location;
                // The request_id is quoted because it is passed on a command line that RunAwait
                // receives as one argument.
                ProcessStartInfo startInfo = new ProcessStartInfo(selfPath, "/await " + QuoteArgument(requestId))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(selfPath)
                };
                Process.Start(startInfo);
            }
            catch (Exception exception)
            {
                // A launch failure is only logged; the launcher still reports success.
                TestRequestLog.Error("Intake: could not start the waiting half for request " + requestId, exception);
            }
        }

        /// <summary>
        /// Quotes a value as a single command-line argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder builder = new StringBuilder("\"");
            int backslashes = 0;
            // A null value becomes the empty argument "".
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    // Backslashes are only counted here, because whether they need doubling
                    // depends on what follows them.
                    continue;
                }
                // Backslashes directly before a quote are doubled and one more escapes the quote
                // itself; before any other character they stay as they are. Example: a\"b becomes
                // a\\\"b inside the quotes.
                builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                builder.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote is not escaped. Example: the
            // value x\ becomes "x\\".
            builder.Append('\\', backslashes * 2);
            return builder.Append('"').ToString();
        }

        // ------------------------------------------------------------------
        // /await <request_id> - the half that waits for BelvaDex.
        // ------------------------------------------------------------------
        public static int RunAwait(string requestId)
        {
            OpenRequest existing;
            try
            {
                existing = OpenRequestRegistry.Read();
            }
            catch
            {
                TestRequestLog.Error("Await: the registry could not be read; request " + requestId + " is left as it is.");
                return 1;
            }

            // A waiting half started for an earlier request exits quietly when a different request
            // is now registered.
            if (existing == null || !string.Equals(existing.RequestId, requestId, StringComparison.Ordinal))
            {
                TestRequestLog.Info("Await: request " + requestId + " is no longer the open one; nothing to do.");
                return 0;
            }

            MosConnection mos = new MosConnection();
            string reason;
            DateTime signInDeadline = DateTime.UtcNow.AddMinutes(SignInWaitMinutes);
            string lastWaitingMessage = null;

            // The loop re-checks the registry first on every pass. A return, cancel or replacement
            // during the wait ends it without writing anything.
            while (!mos.EnsureRunning(out reason))
            {
                if (!StillTheOpenRequest(existing))
                {
                    return 0; // returned, cancelled or replaced while we waited
                }

                // status.json is rewritten only when the waiting reason changes, not on every
                // 2-second poll.
                if (!string.Equals(reason, lastWaitingMessage, StringComparison.Ordinal))
                {
                    StatusFile.Write(existing.ExchangeFolder, existing.RequestId, RequestState.Received, reason ?? "Waiting for BelvaDex.");
                    lastWaitingMessage = reason;
                }

                // The same closing message is used whether the deadline passed or the exchange
                // folder disappeared.
                if (DateTime.UtcNow > signInDeadline || !Directory.Exists(existing.ExchangeFolder))
                {
                    // Nobody signed in, or the caller is gone for good: the Patient is
                    // useless either way, and the registry must not outlive its purpose.
                    WithdrawDrop(existing);
                    Close(existing, RequestState.Failed,
                        "Nobody signed in to BelvaDex within " + SignInWaitMinutes + " minutes; the request was closed.");
                    return 1;
                }

                Thread.Sleep(2000);
            }

            // This reflects the registry as it was read at the start of RunAwait.
            if (existing.DropWithdrawn)
            {
                // The hand-off was withdrawn, so nothing is opened and the request is refused.
                Close(existing, RequestState.Failed,
                    "BelvaDex did not take the patient in time, so nothing was opened. Send a new request.");
                return 1;
            }

            if (!string.IsNullOrEmpty(existing.PatientDropFileName))
            {
                string dropPath = Path.Combine(AdapterPaths.FiledDocumentsOutbox, existing.PatientDropFileName);
                // After a timeout the drop is withdrawn before closing. Otherwise the next BelvaDex
                // to sign in could take a Patient with no open request to match it.
                if (!PatientDrop.WaitUntilConsumed(dropPath, TimeSpan.FromSeconds(DropWaitSeconds)))
                {
                    WithdrawDrop(existing);
                    Close(existing, RequestState.Failed,
                        "BelvaDex did not take the patient within " + DropWaitSeconds
                        + " seconds, so nothing was opened. Send a new request (a new request_id).");
                    return 1;
                }

                // BelvaDex's own verdict on the drop: a refusal ends the request as
                // failed with BelvaDex's own message.
                string refusal;
                if (PatientDrop.WasRefused(dropPath, out refusal))
                {
                    Close(existing, RequestState.Failed, refusal);
                    return 1;
                }
            }

            // Waiting for the filed record comes only after the drop has been consumed and not
            // refused, so a failure here means it was taken but not filed.
            if (!mos.WaitForRecord(existing.RecordId, RecordWaitSeconds))
            {
                // The Patient was taken but BelvaDex did not file it; the request fails.
                Close(existing, RequestState.Failed,
                    "BelvaDex did not file the patient. Support can see why in BelvaDex's FiledDocumentIngestion log.");
                return 1;
            }

            // The request is checked again before OpenRecord, because the record wait can overlap
            // a return or cancel.
            if (!StillTheOpenRequest(existing))
            {
                return 0;
            }

            if (!mos.OpenRecord(existing.RecordId))
            {
                Close(existing, RequestState.Failed, "BelvaDex could not be asked to open the patient.");
                return 1;
            }

            // The state is only changed in memory at this point; the registry is written after the
            // last check that this is still the open request.
            existing.State = "in_progress";
            // This third check narrows the window between opening the record and recording
            // in_progress, during which a return could otherwise be overwritten.
            if (!StillTheOpenRequest(existing))
            {
                return 0;
            }

            OpenRequestRegistry.Write(existing);
            StatusFile.Write(existing.ExchangeFolder, existing.RequestId, RequestState.InProgress, string.Empty);
            return 0;
        }

        /// <summary>
        /// True while this request is still the one the PC has open, in the received
        /// state. After a wait that may have been minutes long, a return, a cancel,
        /// or a takeover by another request must end this one without acting.
        /// </summary>
        private static bool StillTheOpenRequest(OpenRequest open)
        {
            try
            {
                OpenRequest now = OpenRequestRegistry.Read();
                // Only the received state counts. After in_progress the waiting half has nothing
                // left to do.
                bool current = now != null
                    && string.Equals(now.RequestId, open.RequestId, StringComparison.Ordinal)
                    && string.Equals(now.State, "received", StringComparison.Ordinal);
                if (!current)
                {
                    TestRequestLog.Info("Await: request " + open.RequestId + " was returned, cancelled or replaced while waiting; the waiting half stops without writing.");
                }
                return current;
            }
            catch
            {
                return false; // the registry could not be read; do not act on something unknown
            }
        }

        /// <summary>
        /// If this request's hand-off is still sitting in the outbox, it would
        /// otherwise be taken by the first BelvaDex to sign in, with nothing open to
        /// match it. The request is marked as withdrawn in the registry first, then
        /// the hand-off is deleted.
        /// </summary>
        internal static void WithdrawDrop(OpenRequest open)
        {
            if (string.IsNullOrEmpty(open.PatientDropFileName))
            {
                return;
            }

            string dropPath = Path.Combine(AdapterPaths.FiledDocumentsOutbox, open.PatientDropFileName);
            if (!File.Exists(dropPath))
            {
                return; // already taken
            }

            try
            {
                // The withdrawn flag is stored before the file is deleted, so a waiting half that
                // sees the drop gone can tell a withdrawal apart from a take.
                open.DropWithdrawn = true;
                OpenRequest current = OpenRequestRegistry.Read();
                // The flag is written only while this request is still the registered one, so it
                // never overwrites a newer request's entry.
                if (current != null && string.Equals(current.RequestId, open.RequestId, StringComparison.Ordinal))
                {
                    OpenRequestRegistry.Write(open);
                }
            }
            catch (Exception exception)
            {
                TestRequestLog.Error("Intake: could not mark the hand-off as withdrawn before deleting it", exception);
            }

            // If the delete fails, for example because BelvaDex is reading the file, it is only not
            // logged; the flag stays set.
            if (AtomicFile.TryDelete(dropPath))
            {
                TestRequestLog.Info("Intake: withdrew the hand-off " + open.PatientDropFileName + " (not taken by BelvaDex).");
            }
        }

        private static void Close(OpenRequest open, RequestState state, string message)
        {
            // Nothing is written for a request that is no longer current, so a later return or
            // cancel is never overwritten with failed.
            if (!StillTheOpenRequest(open))
            {
                return; // returned, cancelled or replaced while we waited
            }
            StatusFile.Write(open.ExchangeFolder, open.RequestId, state, message);
            OpenRequestRegistry.Clear(open.RequestId);
        }
    }

    // ------------------------------------------------------------------
    // /return <parcel> - answering a finished request.
    //
    // Hand back in BelvaDex's own shape: result.json (ResultJsonBuilder) plus a PDF
    // of the same notes (ReportPdfWriter), with result.json written LAST so no
    // watcher that waits for it can find the PDF missing. Parcels that do not
    // match the open request are answered with failed and written to nothing.
    //
    // Answer for BelvaDex (<request_id>.answer.json in the answers folder):
    //   outcome "completed" or "cancelled": exit 0.
    //   outcome "failed": exit 1.
    // ------------------------------------------------------------------
    static class ReturnController
    {
        // A parcel can outlive a BelvaDex that exits without running its
        // completion hook; anything older than this is swept away.
        private static readonly TimeSpan StaleParcelAge = TimeSpan.FromMinutes(10);

        public static int Run(string parcelPath)
        {
            OpenRequest open = null;
            ReturnParcel parcel = null;
            try
            {
                // Old parcels are swept before this one is read; the current parcel is always
                // skipped.
                SweepStaleParcels(parcelPath);

                try
                {
                    open = OpenRequestRegistry.Read();
                }
                catch
                {
                    // answered with failed below
                }

                try
                {
                    parcel = ReturnParcel.Read(parcelPath);
                }
                catch (Exception exception)
                {
                    TestRequestLog.Error("Return: the parcel could not be read", exception);
                    // The answer is filed under the open request's id when it is known, and
                    // otherwise under "unknown".
                    return Answer(open == null ? null : open.RequestId, "failed", "The results from BelvaDex could not be read: " + exception.Message, 0);
                }
                finally
                {
                    // The parcel is deleted whether or not it could be read, so one bad parcel is
                    // never processed twice.
                    AtomicFile.TryDelete(parcelPath);
                }

                if (open == null)
                {
                    // The parcel's own request id names the answer file here, because no registry
                    // entry exists.
                    return Answer(parcel.RequestId, "failed", "No test request is open on this PC.", 0);
                }

                if (!ParcelMatchesOpenRequest(parcel, open))
                {
                    TestRequestLog.Error("Return: parcel (request " + parcel.RequestId + ", record " + parcel.RecordId + ") does not match the open request (" + open.RequestId + ", record " + open.RecordId + "); nothing written.");
                    return Answer(parcel.RequestId, "failed", "These tests do not belong to the open request; nothing was sent.", 0);
                }

                if (!Directory.Exists(open.ExchangeFolder))
                {
                    // A vanished exchange folder means the caller has closed the request, so the
                    // registry is cleared with nothing written.
                    OpenRequestRegistry.Clear(open.RequestId);
                    return Answer(open.RequestId, "failed", open.SourceSystem + " has closed this request (its folder is gone); nothing was sent.", 0);
                }

                // Only tests the standard result can carry. Anything else is left
                // out; if nothing supported remains the request is cancelled without
                // a new result being issued.
                List<ReturnNote> returnable = new List<ReturnNote>();
                foreach (ReturnNote note in parcel.Notes)
                {
                    if (ResultJsonBuilder.IsSupportedEditor(note.Editor))
                    {
                        returnable.Add(note);
                    }
                    else
                    {
                        TestRequestLog.Info("Return: note " + note.NoteId + " (" + note.Editor + ") is not pure tone, speech or tympanometry; left out.");
                    }
                }
                // Current tests come before earlier ones, and each group is in creation order.
                // OrderBy is stable, so ties keep the parcel's order.
                returnable = returnable
                    .OrderBy(n => n.IsEarlier ? 1 : 0)
                    .ThenBy(n => n.CreatedUtc)
                    .ToList();

                // The outcome "cancel" is matched without regard to case; any other value is
                // treated as a return.
                bool cancel = string.Equals(parcel.Outcome, "cancel", StringComparison.OrdinalIgnoreCase);
                if (cancel || returnable.Count == 0)
                {
                    string note = cancel
                        ? "Cancelled by the operator."
                        : (parcel.Notes.Count == 0
                            ? "Returned without any test."
                            : "Returned without a pure tone, speech or tympanometry test.");
                    bool cancelWritten = StatusFile.Write(open.ExchangeFolder, open.RequestId, RequestState.Cancelled, note);
                    if (!cancelWritten)
                    {
                        // The caller is watching status.json, which still says received
                        // or in_progress: the registry must stay so a second Return can
                        // still correct it.
                        return KeepOpen(open, "status.json could not be written.", 0);
                    }
                    // A hand-off not yet taken is withdrawn no matter who ended the request.
                    if (string.Equals(open.State, "received", StringComparison.Ordinal))
                    {
                        IntakeController.WithdrawDrop(open);
                    }
                    OpenRequestRegistry.Clear(open.RequestId);
                    return Answer(open.RequestId, "cancelled", note, 0);
                }

                string adapterVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                string pdfPath = Path.Combine(open.ExchangeFolder, "report.pdf");
                JsonObject result;
                try
                {
                    // The parcel's note list is replaced with the filtered one, so the builder
                    // never sees unsupported tests.
                    parcel.Notes = returnable;
                    result = ResultJsonBuilder.Build(parcel, open, adapterVersion);
                }
                catch (Exception exception)
                {
                    TestRequestLog.Error("Return: result.json could not be built", exception);
                    return KeepOpen(open, "The results could not be put into result.json: " + exception.Message, returnable.Count);
                }

                // The PDF is written before result.json exists, and its digest is taken from the
                // file on disk rather than from memory.
                if (!ReportPdfWriter.TryWrite(returnable, open.RequestId, pdfPath, out string pdfError))
                {
                    return KeepOpen(open, pdfError, returnable.Count);
                }

                // The PDF's own digest is part of result.json, so anyone trusting the
                // facts can see whether the PDF beside them is the same one BelvaDex
                // rendered. Computed before result.json is written, so result.json
                // never goes out without it.
                try
                {
                    using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                    using (FileStream stream = File.OpenRead(pdfPath))
                    {
                        // The digest is written as lowercase hex with no separators: 64 characters
                        // for SHA-256.
                        result.Add("report_pdf_sha256", BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant());
                    }

                    // result.json is what the sending system watches for, so it is
                    // written last - the PDF is already in place by then.
                    AtomicFile.WriteAllText(Path.Combine(open.ExchangeFolder, "result.json"), OrderedJsonWriter.Write(result), false);
                }
                catch (Exception exception)
                {
                    TestRequestLog.Error("Return: result.json could not be written", exception);
                    return KeepOpen(open, "result.json could not be written: " + exception.Message, returnable.Count);
                }

                // status.json lists both files only after both are in place. A failure here leaves
                // result.json written but the request still open.
                bool completeWritten = StatusFile.Write(open.ExchangeFolder, open.RequestId, RequestState.Completed, string.Empty,
                    new List<string> { "report.pdf", "result.json" });
                if (!completeWritten)
                {
                    // status.json stayed received/in_progress (see the cancel branch):
                    // keep the registry so the Return can be done again.
                    return KeepOpen(open, "status.json could not be written.", returnable.Count);
                }
                // The registry is cleared only after completed has been recorded.
                OpenRequestRegistry.Clear(open.RequestId);
                return Answer(open.RequestId, "completed", returnable.Count.ToString(CultureInfo.InvariantCulture) + " test(s) returned to " + open.SourceSystem + ".", returnable.Count, false,
                    returnable.Select(n => n.NoteId).ToList());
            }
            catch (Exception exception)
            {
                TestRequestLog.Error("Return: unexpected failure", exception);
                return Answer(open == null ? null : open.RequestId, "failed", "Returning the results failed: " + exception.Message, 0);
            }
        }

        /// <summary>
        /// Identity is checked on every part of it: a BelvaDex that were handed a
        /// parcel naming another record, another source system or another patient
        /// file must never be able to put results onto a different request.
        /// </summary>
        internal static bool ParcelMatchesOpenRequest(ReturnParcel parcel, OpenRequest open)
        {
            if (!string.Equals(parcel.RequestId, open.RequestId, StringComparison.Ordinal))
            {
                return false;
            }
            if (!string.Equals(parcel.RecordId, open.RecordId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!string.Equals(parcel.KeySource, (open.SourceSystem ?? string.Empty).ToLowerInvariant(), StringComparison.Ordinal))
            {
                return false;
            }
            // An open request with no PatientIndex does not check the parcel's one.
            string parcelPatientIndex = parcel.PatientIndex ?? string.Empty;
            return string.IsNullOrEmpty(open.PatientIndex)
                || string.Equals(parcelPatientIndex, open.PatientIndex, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A writing step failed mid-way, but BelvaDex's tests are still there: final
        /// outcomes are never overwritten, non-final states stay non-final, and the
        /// request stays open so the PC can be fixed and Return pressed again.
        /// </summary>
        private static int KeepOpen(OpenRequest open, string problem, int testCount)
        {
            string current = StatusFile.ReadState(open.ExchangeFolder, open.RequestId);
            // An outcome that is already final wins over the failed retry. The registry is cleared
            // and the existing state is reported back to BelvaDex.
            if (current != null && StatusFile.IsFinal(current))
            {
                OpenRequestRegistry.Clear(open.RequestId);
                return Answer(open.RequestId, current == "failed" ? "failed" : current,
                    "This request had already ended (" + current + "); it is now closed on this PC.", 0);
            }

            // The request is set back to in_progress even if it was still received, with the
            // problem in the message.
            StatusFile.Write(open.ExchangeFolder, open.RequestId, RequestState.InProgress,
                "The last attempt to return the results failed: " + problem + " The operator can try again.");
            return Answer(open.RequestId, "failed", problem + " Press Return again to retry.", testCount);
        }

        /// <summary>
        /// Deletes Return Parcels left behind when a BelvaDex was killed before its
        /// completion hook ran.
        /// </summary>
        private static void SweepStaleParcels(string currentParcel)
        {
            try
            {
                if (!Directory.Exists(AdapterPaths.ReturnParcelsFolder))
                {
                    return;
                }

                foreach (string file in Directory.GetFiles(AdapterPaths.ReturnParcelsFolder))
                {
                    // Full paths are compared without regard to case, so the parcel being handled
                    // is never swept, however its path was spelled.
                    if (string.Equals(Path.GetFullPath(file), Path.GetFullPath(currentParcel), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Age is taken from the last write time; a parcel is swept only when it is
                    // more than 10 minutes old and the delete succeeds.
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > StaleParcelAge && AtomicFile.TryDelete(file))
                    {
                        TestRequestLog.Info("Return: deleted a stale parcel " + Path.GetFileName(file) + ".");
                    }
                }
            }
            catch (Exception exception)
            {
                TestRequestLog.Error("Return: stale parcels could not be swept", exception);
            }

            // This runs even if sweeping the parcels threw.
            ReportPdfWriter.DeleteLeftoversOfEarlierPrints();
        }

        private static int Answer(string requestId, string outcome, string message, int testCount, bool warning = false, List<string> returnedNoteIds = null)
        {
            try
            {
                // A null or empty id goes to unknown.answer.json, so answers without an id
                // overwrite each other.
                string fileName = string.IsNullOrEmpty(requestId) ? "unknown" : requestId;
                AtomicFile.WriteAllText(Path.Combine(AdapterPaths.ReturnAnswersFolder, fileName + ".answer.json"), OrderedJsonWriter.Write(new JsonObject()
                    .Add("request_id", requestId)
                    .Add("outcome", outcome)
                    .Add("message", message)
                    .Add("tests", testCount)
                    .Add("warning", warning)
                    .Add("returned_note_ids", (returnedNoteIds ?? new List<string>()).Cast<object>().ToList())), true);
            }
            catch (Exception exception)
            {
                TestRequestLog.Error("Return: the answer for BelvaDex could not be written", exception);
            }

            TestRequestLog.Info("Return: request " + (requestId ?? "(unknown)") + " -> " + outcome + " (" + message + ")");
            // Only completed and cancelled give exit 0; every other outcome gives 1.
            return outcome == "completed" || outcome == "cancelled" ? 0 : 1;
        }
    }
}
