using System;
using System.Collections.Generic;
using System.IO;

namespace ZalneLor
{
    /// <summary>
    /// Keeps the NOAH Assessment folder's patient list in step with NOAH itself.
    ///
    /// Patients in this folder are created and edited in NOAH. The module opens NOAH's own forms for
    /// the operator, waits for them to be closed, and then hands whoever NOAH has selected to BelvaDex,
    /// which files the record. A NOAH patient is matched to a BelvaDex record through the ids
    /// PatientHandoff.CandidateRecordIds builds for it.
    /// </summary>
    static class PatientSync
    {
        /// <summary>How long the module waits for the operator to finish with NOAH's patient form and
        /// close it.</summary>
        static readonly TimeSpan OperatorTypingTimeout = TimeSpan.FromMinutes(15);

        /// <summary>How long the module waits for the operator to open NOAH's patient form after NOAH
        /// has been positioned on the patient to edit.</summary>
        static readonly TimeSpan OperatorOpensFormTimeout = TimeSpan.FromMinutes(2);

        #region New record -> NOAH's patient form

        /// <summary>
        /// The operator asked for a new record while the NOAH Assessment section was shown. NOAH's Add
        /// Patient form is opened for them; once it has been closed, whoever NOAH has selected is
        /// filed in BelvaDex, provided they are positively a new patient.
        /// Returns 1 when NOAH is not open or the patient could not be collected, 0 otherwise.
        /// </summary>
        public static int AddPatientThroughNoah(string targetFolderId, string targetFolderName)
        {
            if (!NoahUserInterface.IsNoahRunning())
            {
                AppLog.Error("PatientSync: New record was asked for in the NOAH folder, but NOAH is not open.");
                Program.ShowMessage("NOAH is not open, so a new patient cannot be created.\r\n\r\n" +
                                    "Patients in this folder are created in NOAH. Open NOAH, then click New record again.");
                return 1;
            }
            // The selected patient is read before Add Patient opens, so that afterwards a
            // cancelled form can be told apart from a new patient. Once the form is open, a read
            // would only ever see the result.
            PatientBeforeForm patientBefore = ReadCurrentPatientBeforeForm();
            NoahUserInterface.BringNoahToFront();
            int located;
            // located is handed on to WaitForPatientFormToClose as the control count to wait back
            // down to.
            if (!NoahUserInterface.OpenAddPatientDialog(out located))
            {
                // NOAH is in front of this operator, so they are left to click Add Patient themselves.
                AppLog.Info("PatientSync: NOAH is in front of the operator but its Add Patient form could not be opened for them.");
                Program.ShowMessage("NOAH is open, but its Add Patient window could not be opened for you.\r\n\r\n" +
                                    "Click Add Patient in NOAH yourself, create the patient, then click the CyvoVia button to bring them " +
                                    "into BelvaDex.");
                // Returns 0 rather than 1 because NOAH is running and the operator has been told
                // what to do next; 1 is kept for NOAH being closed or the patient not being
                // collected.
                return 0;
            }

            // NOAH only takes the patient once the form is closed, so the module waits for that and
            // then looks at whoever NOAH has selected.
            if (!NoahUserInterface.WaitForPatientFormToClose(located, OperatorTypingTimeout))
            {
                AppLog.Info("PatientSync: NOAH's Add Patient form was still open after " +
                            OperatorTypingTimeout.TotalMinutes + " minutes; leaving the operator to it.");
                return 0;
            }
            return FileWhoeverIsSelectedNow(patientBefore, PatientHandoff.TargetFolder.For(targetFolderId, targetFolderName));
        }

        /// <summary>
        /// Files the patient NOAH has selected after the Add Patient form closed, when that patient is
        /// positively new.
        /// </summary>
        static int FileWhoeverIsSelectedNow(PatientBeforeForm patientBefore, PatientHandoff.TargetFolder target)
        {
            Settings settings = Settings.Load();

            string stage;
            // ConnectWaitingForOtherCopy waits up to OtherCopyWait (15 seconds) for another copy
            // of the module that may be holding NOAH. When it returns null, stage says which step
            // failed, and it goes into both the log and the message.
            NoahSession connection = NoahSession.ConnectWaitingForOtherCopy(OtherCopyWait, out stage);
            if (connection == null)
            {
                AppLog.Error("PatientSync: cannot collect the new patient - " + stage);
                Program.ShowMessage("The patient could not be brought into BelvaDex: " + stage +
                                    "\r\n\r\nIf you created a patient in NOAH, select them and click the CyvoVia button to bring them across.");
                return 1;
            }

            using (NoahSession noah = connection)
            {
                try
                {
                    NoahPatient patient = noah.GetCurrentPatient();
                    // A null patient or an empty Guid is read as a cancelled form. This returns 0,
                    // because cancelling is not a failure.
                    if (patient == null || string.IsNullOrEmpty(patient.Guid))
                    {
                        AppLog.Info("PatientSync: no patient is selected in NOAH - the form was cancelled. Nothing filed.");
                        return 0;
                    }
                    // A patient who is selected but cannot be shown to be new is never filed.
                    // Filing them would open an existing chart in answer to a New record click.
                    if (!IsPositivelyANewPatient(patient, patientBefore))
                    {
                        return 0;
                    }
                    return FilePatientIntoMos(noah, patient, settings, target);
                }
                finally
                {
                    noah.Disconnect();
                }
            }
        }

        /// <summary>
        /// Whether the selected patient is somebody the Add Patient form just created: a different
        /// patient from the one selected before the form opened, and created in NOAH just now.
        /// </summary>
        static bool IsPositivelyANewPatient(NoahPatient patient, PatientBeforeForm patientBefore)
        {
            bool createdJustNow = WasCreatedDuringThisSession(patient);
            // When the earlier selection is unknown, the creation time alone has to decide. A
            // patient created outside the window is refused even if they really are new.
            if (!patientBefore.IsKnown)
            {
                if (createdJustNow)
                {
                    return true;
                }
                AppLog.Info("PatientSync: NOAH could not be asked who was selected before the form opened, and the patient now" +
                            " selected was not created just now - so it cannot be shown that anybody new exists. Nothing filed," +
                            " which is the safe answer: filing them would open a chart the operator did not ask for. If a patient" +
                            " WAS created, click the CyvoVia button.");
                return false;
            }
            // Guids are compared ignoring case. An empty Guid from before the form (nobody
            // selected) never equals the non-empty Guid checked above, so the selection counts as
            // changed.
            if (string.Equals(patient.Guid, patientBefore.Guid, StringComparison.OrdinalIgnoreCase))
            {
                AppLog.Info("PatientSync: the selected patient has not changed - the form was cancelled. Nothing filed.");
                return false;
            }
            if (!createdJustNow)
            {
                AppLog.Info("PatientSync: the selected patient changed, but NOAH says they were not created just now, so the form" +
                            " was cancelled and somebody else was selected. Nothing filed - opening an existing patient's chart is" +
                            " not what a New record click asked for.");
                return false;
            }
            return true;
        }

        // Created within the time the operator was given to fill in the form, with five minutes'
        // allowance either side for clock differences.
        static bool WasCreatedDuringThisSession(NoahPatient patient)
        {
            // A patient with no creation time can never count as created just now. With the
            // earlier checks, this means nothing gets filed for them.
            if (!patient.CreatedInNoahUtc.HasValue)
            {
                return false;
            }
            // age is now minus the creation time. It may be down to five minutes negative when
            // NOAH's clock is ahead.
            TimeSpan age = DateTime.UtcNow - patient.CreatedInNoahUtc.Value;
            // Window example: with the 15-minute typing timeout, any age from -5 to +20 minutes
            // passes, and a patient created 21 minutes ago does not.
            return age >= TimeSpan.Zero - TimeSpan.FromMinutes(5) && age <= OperatorTypingTimeout + TimeSpan.FromMinutes(5);
        }

        /// <summary>
        /// Asks NOAH who is selected before the Add Patient form opens, so that afterwards a new
        /// patient can be told apart from one who was already selected.
        /// </summary>
        static PatientBeforeForm ReadCurrentPatientBeforeForm()
        {
            try
            {
                using (NoahSession session = new NoahSession())
                {
                    string stage;
                    if (!session.Connect(out stage))
                    {
                        AppLog.Info("PatientSync: could not ask NOAH who is selected (" + stage + "). Whether anybody new is" +
                                    " created will have to be judged from NOAH's own CreateDate alone.");
                        // CouldNotAsk makes IsKnown false, which tells IsPositivelyANewPatient to
                        // judge by creation time alone.
                        return PatientBeforeForm.CouldNotAsk();
                    }
                    try
                    {
                        NoahPatient current = session.GetCurrentPatient();
                        // No current patient is recorded as a known, empty Guid. This differs from
                        // CouldNotAsk: NOAH answered, and nobody was selected.
                        return PatientBeforeForm.Selected(current == null ? string.Empty : current.Guid);
                    }
                    finally
                    {
                        session.Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure here is caught and downgraded to "could not ask", so that opening
                // the Add Patient form goes ahead anyway.
                AppLog.Info("PatientSync: could not ask NOAH who is selected (" + ex.Message + "). Whether anybody new is" +
                            " created will have to be judged from NOAH's own CreateDate alone.");
                return PatientBeforeForm.CouldNotAsk();
            }
        }

        /// <summary>Who NOAH had selected before the Add Patient form opened, if that could be asked.</summary>
        sealed class PatientBeforeForm
        {
            public bool IsKnown;
            /// <summary>
            /// Guid is never null. Selected turns null into an empty string, so the comparison in
            /// IsPositivelyANewPatient never sees a null.
            /// </summary>
            public string Guid = string.Empty;

            public static PatientBeforeForm CouldNotAsk()
            {
                return new PatientBeforeForm { IsKnown = false };
            }

            public static PatientBeforeForm Selected(string guid)
            {
                return new PatientBeforeForm { IsKnown = true, Guid = guid ?? string.Empty };
            }
        }

        #endregion

        #region Patient form -> NOAH's Patient Details form

        /// <summary>
        /// "Edit patient details in NOAH": BelvaDex writes the id of the open record, with the
        /// patient's names, to a query file. NOAH is positioned on that patient - directly by the
        /// record's stamp where NOAH can be asked, otherwise through the search in its patient
        /// browser - and when the operator has edited the patient there, BelvaDex's copy is refreshed.
        /// </summary>
        public static int EditPatientThroughNoah(string queryPath)
        {
            string recordId, surname, firstName;
            if (!TryTakeEditQuery(queryPath, out recordId, out surname, out firstName))
            {
                AppLog.Error("PatientSync: edit was asked for, but its query file could not be read.");
                return 1;
            }
            // A missing RecordId key leaves recordId empty and lands here. TryTakeEditQuery still
            // returns true when the file lacks the key.
            if (string.IsNullOrWhiteSpace(recordId))
            {
                AppLog.Error("PatientSync: edit was asked for without a BelvaDex record id.");
                return 1;
            }
            if (!NoahUserInterface.IsNoahRunning())
            {
                AppLog.Error("PatientSync: edit was asked for, but NOAH is not open.");
                Program.ShowMessage("NOAH is not open, so these details cannot be edited.\r\n\r\n" +
                                    "Patient details belong to NOAH and can only be changed there. Open NOAH, then choose Edit NOAH record again.");
                return 1;
            }

            NoahUserInterface.BringNoahToFront();
            // How many of NOAH's controls are showing with no patient form open, so that
            // CollectEditIfOperatorMakesOne can tell when one opens and closes.
            int textBoxesWithNoFormOpen = PositionNoahOnThisPatient(recordId, surname, firstName);
            // The count taken while NOAH shows no patient form is the baseline. Waiting for the
            // form to open and close compares against it.
            return CollectEditIfOperatorMakesOne(recordId, textBoxesWithNoFormOpen);
        }

        /// <summary>
        /// Reads the edit query (RecordId, Surname and FirstName lines) and deletes the file, since it
        /// holds a patient's name.
        /// </summary>
        static bool TryTakeEditQuery(string queryPath, out string recordId, out string surname, out string firstName)
        {
            recordId = string.Empty;
            surname = string.Empty;
            firstName = string.Empty;
            if (string.IsNullOrWhiteSpace(queryPath))
            {
                return false;
            }
            try
            {
                // The query is read once and then deleted, so a second run on the same path
                // returns false.
                if (!File.Exists(queryPath))
                {
                    return false;
                }
                string[] lines = File.ReadAllLines(queryPath);
                try
                {
                    // The file is deleted before its lines are parsed, so the name is off disk
                    // even if parsing goes wrong. A failed delete is only logged, and the read
                    // still counts.
                    File.Delete(queryPath);
                }
                catch (Exception ex)
                {
                    AppLog.Error("PatientSync: the edit query could not be deleted after reading, so a patient name is still on disk at " +
                                 queryPath + " - " + ex.Message);
                }
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    // The query has an INI-like layout: blank lines, ';' comments and '[section]'
                    // headers are skipped.
                    if (line.Length == 0 || line[0] == ';' || line[0] == '[')
                    {
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    // eq <= 0 skips both lines with no '=' and lines that start with '='. An empty
                    // key is never matched.
                    if (eq <= 0)
                    {
                        continue;
                    }
                    // Later lines overwrite earlier ones, so when a key repeats, its last value
                    // wins.
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    if (key.Equals("RecordId", StringComparison.OrdinalIgnoreCase))
                    {
                        recordId = value;
                    }
                    else if (key.Equals("Surname", StringComparison.OrdinalIgnoreCase))
                    {
                        surname = value;
                    }
                    else if (key.Equals("FirstName", StringComparison.OrdinalIgnoreCase))
                    {
                        firstName = value;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error("PatientSync: the edit query could not be read", ex);
                return false;
            }
        }

        /// <summary>
        /// Puts NOAH on the patient behind this record. When NOAH can be asked to switch by the
        /// record's stamp and the patient it then has proves to be this record's, NOAH's Patient
        /// Details form is opened for the operator. Otherwise the patient is searched for in NOAH's
        /// patient browser by name.
        /// </summary>
        /// <returns>How many of NOAH's controls were showing with no patient form open, or -1 when
        /// NOAH's window could not be read.</returns>
        static int PositionNoahOnThisPatient(string mosRecordId, string surname, string firstName)
        {
            bool alreadySelected = false;
            string matchedSurname = null;
            string matchedFirstName = null;
            try
            {
                using (NoahSession session = new NoahSession())
                {
                    string stage;
                    if (session.Connect(out stage))
                    {
                        try
                        {
                            string noMatch;
                            // Switching by stamp is only trusted after the patient NOAH lands on
                            // is checked against the record's candidate ids below. A false or
                            // mismatched switch never leads to Edit being pressed.
                            if (session.TrySelectPatientByStamp(mosRecordId, out noMatch))
                            {
                                AppLog.Info("PatientSync: NOAH switched to this patient directly.");
                                NoahPatient current = session.GetCurrentPatient();
                                // The patient NOAH switched to is proved against this record before
                                // anything is opened for them.
                                alreadySelected = current != null
                                                  && RecordBelongsToPatient(mosRecordId, current.Guid, Settings.Load());
                                // The proved patient's names come from NOAH itself, not from the
                                // query. The form read-back later checks against these names.
                                if (alreadySelected)
                                {
                                    matchedSurname = current.LastName;
                                    matchedFirstName = current.FirstName;
                                }
                                else
                                {
                                    AppLog.Error("PatientSync: NOAH reported switching, but the patient it now has is not the one" +
                                                 " behind record " + mosRecordId + ". NOAH's Edit is NOT pressed; the operator chooses.");
                                }
                            }
                            else
                            {
                                AppLog.Info("PatientSync: NOAH could not switch to this patient (" + noMatch +
                                            "); searching its patient browser instead.");
                            }
                        }
                        finally
                        {
                            session.Disconnect();
                        }
                    }
                    else
                    {
                        AppLog.Info("PatientSync: could not ask NOAH to switch patient (" + stage +
                                    "); searching its patient browser instead.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while asking NOAH falls through to the browser search, just like a
                // failed connect.
                AppLog.Info("PatientSync: could not ask NOAH to switch patient (" + ex.Message +
                            "); searching its patient browser instead.");
            }

            if (alreadySelected)
            {
                return OpenNoahEditFormForProvenPatient(matchedSurname, matchedFirstName);
            }

            // The browser search result is not checked. The operator picks the patient and opens
            // the form, and CollectEditIfOperatorMakesOne waits for that.
            NoahUserInterface.TrySelectPatientInNoahBrowser(surname, firstName, 0);
            // The count is taken after the search, so the browser's own controls are part of the
            // baseline and are not taken for an open form.
            return NoahUserInterface.CountTextBoxesNow();
        }

        static readonly TimeSpan OtherCopyWait = TimeSpan.FromSeconds(15);

        /// <summary>
        /// NOAH is on the proved patient: its Patient Details form is opened for the operator and the
        /// names it shows are read back against the proved patient's. When they differ the operator
        /// is told at once. When the form cannot be opened the operator can click Edit themselves.
        /// </summary>
        static int OpenNoahEditFormForProvenPatient(string provedSurname, string provedFirstName)
        {
            // This snapshot lets ReadBackPatientFormNames find the text boxes the Patient Details
            // form adds.
            HashSet<string> textBoxesBeforeOpening = NoahUserInterface.SnapshotTextBoxIds();

            int located;
            if (!NoahUserInterface.OpenEditPatientDialog(out located))
            {
                AppLog.Info("PatientSync: NOAH is on this patient, but its Patient Details form could not be" +
                            " opened for the operator; they can click Edit themselves.");
                // -1 is kept for a NOAH window that could not be read. Any other located value is
                // a real count and is returned as the baseline.
                if (located != -1)
                {
                    return located;
                }
                return NoahUserInterface.CountTextBoxesNow();
            }

            // Only a names mismatch interrupts the operator. An unreadable form is logged, because
            // the stamp check has already tied NOAH's patient to the record.
            switch (NoahUserInterface.ReadBackPatientFormNames(provedSurname, provedFirstName, textBoxesBeforeOpening))
            {
                case NoahUserInterface.FormNameCheck.ShowsThisPatient:
                    AppLog.Info("PatientSync: NOAH's Patient Details form is open and shows the proved patient's names.");
                    break;
                case NoahUserInterface.FormNameCheck.Unreadable:
                    AppLog.Error("PatientSync: NOAH's Patient Details form is open on the proved patient, but its" +
                                 " names could not be read back (or NOAH holds no name), so the screen check did" +
                                 " not run. The identity check before it did.");
                    break;
                default:
                    AppLog.Error("PatientSync: NOAH's Patient Details form opened, but it does NOT show the proved" +
                                 " patient's names. The operator is told at once.");
                    // The log text leaves the names out, while the on-screen message shows them to
                    // the operator.
                    Program.ShowMessageImmediately(
                        "Check the patient in NOAH's Patient Details window before you change anything.\r\n\r\n" +
                        "NOAH has " + provedSurname + ", " + provedFirstName + " selected, but the " +
                        "window it opened shows a different name.\r\n\r\nPress Cancel in NOAH, select the " +
                        "patient there, and click Edit again.",
                        "NOAH's Patient Details form does not show the proved patient's names (names not logged" +
                        ") - told the operator to press Cancel.");
                    break;
            }

            return located;
        }

        /// <summary>
        /// Waits for the operator to open NOAH's patient form and close it again, then refreshes
        /// BelvaDex's copy of the patient.
        /// </summary>
        static int CollectEditIfOperatorMakesOne(string mosRecordId, int textBoxesWithNoFormOpen)
        {
            // -1 means there is no baseline, so neither waiting for the form to open nor waiting
            // for it to close can work.
            if (textBoxesWithNoFormOpen == -1)
            {
                AppLog.Info("PatientSync: NOAH's window could not be read, so an edit cannot be noticed." +
                            " The patient is in front of the operator; clicking CyvoVia afterwards will bring" +
                            " any changes across.");
                return 0;
            }

            // Both waits compare against the same no-form count: opening means the count rises
            // above it, and closing means it comes back down.
            if (!NoahUserInterface.WaitForPatientFormToOpen(textBoxesWithNoFormOpen, OperatorOpensFormTimeout))
            {
                AppLog.Info("PatientSync: the operator did not open the patient within " +
                            OperatorOpensFormTimeout.TotalMinutes + " minutes. Nothing to collect.");
                return 0;
            }
            if (!NoahUserInterface.WaitForPatientFormToClose(textBoxesWithNoFormOpen, OperatorTypingTimeout))
            {
                AppLog.Info("PatientSync: NOAH's patient form was still open after " +
                            OperatorTypingTimeout.TotalMinutes + " minutes; leaving the operator to it.");
                return 0;
            }
            return RefreshThisPatientInMos(mosRecordId);
        }

        /// <summary>
        /// Refreshes BelvaDex's record of the patient NOAH now has selected, but only while that
        /// patient is still the one behind the edited record.
        /// </summary>
        static int RefreshThisPatientInMos(string mosRecordId)
        {
            Settings settings = Settings.Load();

            string stage;
            NoahSession connection = NoahSession.ConnectWaitingForOtherCopy(OtherCopyWait, out stage);
            if (connection == null)
            {
                AppLog.Error("PatientSync: edited in NOAH, but BelvaDex's copy could not be refreshed - " + stage);
                Program.ShowMessage("The changes you made in NOAH could not be brought into BelvaDex just now:\r\n" +
                                    stage + "\r\n\r\nSelect the patient in NOAH and click the CyvoVia button to bring them across.");
                return 1;
            }

            using (NoahSession noah = connection)
            {
                try
                {
                    NoahPatient patient = noah.GetCurrentPatient();
                    // The operator may have switched patient while the form was open. The record
                    // is refreshed only if NOAH is still on the patient behind mosRecordId.
                    if (patient == null || !RecordBelongsToPatient(mosRecordId, patient.Guid, settings))
                    {
                        AppLog.Info("PatientSync: NOAH is no longer on the edited patient, so BelvaDex's copy" +
                                    " was left alone. It will refresh the next time this patient is brought across.");
                        return 0;
                    }
                    // target is left out, so the refresh goes to BelvaDex's default folder.
                    return FilePatientIntoMos(noah, patient, settings);
                }
                finally
                {
                    noah.Disconnect();
                }
            }
        }

        // Whether a BelvaDex record id is one of the ids the hand-off builds for this NOAH patient.
        public static bool RecordMatchesPatient(string mosRecordId, string noahPatientGuid)
        {
            // Settings are loaded fresh on every call, for callers outside this class.
            return RecordBelongsToPatient(mosRecordId, noahPatientGuid, Settings.Load());
        }

        // Whether an id is among the record ids PatientHandoff.CandidateRecordIds gives for this patient.
        static bool RecordBelongsToPatient(string mosRecordId, string noahPatientGuid, Settings settings)
        {
            // An empty Guid never matches a record, even an empty record id.
            if (string.IsNullOrEmpty(noahPatientGuid))
            {
                return false;
            }
            foreach (string candidate in PatientHandoff.CandidateRecordIds(settings.PatientFormKey, noahPatientGuid))
            {
                if (string.Equals(candidate, mosRecordId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Shared identity and hand-off

        /// <summary>
        /// Hands the patient NOAH has open to BelvaDex and waits for BelvaDex to create or update the
        /// record, then stamps the record's id on the NOAH patient and opens the record. When target
        /// is null the patient goes to BelvaDex's default folder.
        /// </summary>
        internal static int FilePatientIntoMos(NoahSession noah, NoahPatient patient, Settings settings,
                                      PatientHandoff.TargetFolder target = null)
        {
            string path;
            try
            {
                // The patient is written to the outbox first. BelvaDex can pick the file up later
                // even if it is not answering now, which is why a failed ping below returns 0.
                PatientHandoff.Write(patient, settings.PatientFormKey, Settings.OutboxFolder,
                                     target ?? PatientHandoff.TargetFolder.Default(), out path);
            }
            catch (Exception ex)
            {
                AppLog.Error("PatientSync: the new patient could not be written for BelvaDex: " + ex.GetType().Name + " - " + ex.Message);
                Program.ShowMessage("The patient was created in NOAH, but could not be handed to BelvaDex:\r\n\r\n" + ex.Message +
                                    "\r\n\r\nSelect them in NOAH and click the CyvoVia button to try again.");
                return 1;
            }

            MosClient mos = new MosClient(settings);
            string ping;
            if (!mos.EnsureRunning(out ping))
            {
                // Returns 0 without stamping or opening a record. The stamp is only written once a
                // record id is known.
                AppLog.Info("PatientSync: the patient is written and queued for BelvaDex, which is not answering just now (" + ping.Replace("\r\n", " ") + "). They will appear in the NOAH folder once BelvaDex is ready; nothing is lost.");
                return 0;
            }

            // The drop is waited on until BelvaDex has taken it, and the record after that, both within
            // the creation timeout.
            DateTime deadline = DateTime.UtcNow.AddSeconds(settings.PatientCreateTimeoutSeconds);
            PatientHandoff.WaitUntilDropIsConsumed(path, TimeSpan.FromSeconds(settings.PatientCreateTimeoutSeconds));
            bool refused = PatientHandoff.WasDropRefused(path);

            // After a refusal, only 6 seconds are spent looking for a record, which could only be
            // one that already exists.
            string id = mos.WaitForPatientRecord(PatientHandoff.CandidateRecordIds(settings.PatientFormKey, patient.Guid), refused ? 6 : Program.SecondsLeftOf(deadline));
            if (id == null)
            {
                AppLog.Error("PatientSync: BelvaDex did not finish creating the patient within " + settings.PatientCreateTimeoutSeconds + "s" +
                             (refused ? " - it refused the hand-off." : ". The hand-off file is written, so they should still appear in the NOAH folder shortly."));
                if (refused)
                {
                    Program.ShowMessage("BelvaDex could not take this patient from NOAH, so they were not added.\r\n\r\n" +
                                        "Select them in NOAH and click CyvoVia to try again.");
                }
                return 1;
            }
            // A refused drop that still finds a record means an existing record was kept with the
            // old details. The record is still stamped and opened.
            if (refused)
            {
                Program.ShowMessage("BelvaDex could not take the details just saved in NOAH, so the patient's record may still show the old ones." +
                                    "\r\n\r\nSelect them in NOAH and click CyvoVia to bring the current details across.");
            }
            // Stamping the NOAH patient with the record id is what later lets
            // TrySelectPatientByStamp switch NOAH straight to this patient.
            noah.StampCurrentPatient(id, patient.Guid);
            mos.OpenRecord(id, settings.StartTestPluginFolder);
            AppLog.Info("PatientSync: the patient created in NOAH is now BelvaDex record " + id + ".");
            return 0;
        }

        #endregion
    }
}
