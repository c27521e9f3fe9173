using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Automation;

namespace ZalneLor
{
    /// <summary>
    /// The few places where this module talks to NOAH's screen - bringing
    /// the window forward, searching its patient browser and opening its
    /// patient forms - rather than through NOAH's API.
    ///
    /// Every touch here is best-effort: a failure is logged and reported
    /// as false rather than thrown.
    /// </summary>
    internal static class NoahUserInterface
    {
        /// <summary>
        /// Matched against process names without the ".exe" extension, as
        /// Process.GetProcessesByName expects.
        /// </summary>
        private const string NoahProcessName = "Noah4";

        /// <summary>
        /// NOAH's own controls for starting a new-patient record and for
        /// editing the selected one, identified by their AutomationId.
        /// </summary>
        private const string AddPatientAutomationId = "cmdAddPatient";
        private const string EditPatientAutomationId = "cmdEditPatient";

        /// <summary>
        /// Applies to every FindNoahWindowElement call, so each public method here can block for up
        /// to five seconds when the window is absent from the automation tree.
        /// </summary>
        private static readonly TimeSpan WindowSearchTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan FormAppearTimeout = TimeSpan.FromSeconds(8);

        /// <summary>How often the form's state is polled while it is the operator's.</summary>
        private const int PollInterval = 250;

        /// <summary>The text-box count reported when NOAH's window cannot be read.</summary>
        public const int CountUnavailable = -1;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr windowHandle);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr windowHandle, int command);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr windowHandle);

        /// <summary>
        /// The ShowWindow command that restores a minimised window to its previous size and
        /// position.
        /// </summary>
        private const int SW_RESTORE = 9;

        public static bool IsNoahRunning()
        {
            return Process.GetProcessesByName(NoahProcessName).Length > 0;
        }

        /// <summary>
        /// Searches NOAH's own patient browser for the surname and first
        /// name, and selects a matching row.
        ///
        /// This only ever SELECTS a row - it does not open the patient's record.
        /// </summary>
        /// <returns>
        /// True only if a matching row was selected. Further rows may still
        /// match - the caller asks again with skipMatches advanced to try
        /// them in turn.
        /// </returns>
        public static bool TrySelectPatientInNoahBrowser(
            string surname, string firstName, int skipMatches)
        {
            // At least one name is needed; a row must then match every non-empty one.
            if (string.IsNullOrWhiteSpace(surname) && string.IsNullOrWhiteSpace(firstName))
            {
                AppLog.Info("NoahUserInterface: no name to search NOAH's patient browser with.");
                return false;
            }

            Process noah = FindNoahProcessWithAWindow();
            if (noah == null)
            {
                return false;
            }

            try
            {
                // Found by process id rather than by the process's main-window handle, so the
                // first top-level automation element of that process is used.
                AutomationElement noahWindow = FindNoahWindowElement(noah.Id);
                if (noahWindow == null)
                {
                    return false;
                }

                // The full name is searched first; if no row matches, the
                // surname alone is searched next.
                foreach (string searchText in SearchTextsToTry(surname, firstName))
                {
                    // A missing or unsettable search box ends the whole attempt rather than moving
                    // on to the next search text.
                    if (!TypeIntoPatientSearchBox(noahWindow, searchText))
                    {
                        return false;
                    }

                    // Gives NOAH time to filter its list after the value is set; reading the rows
                    // any sooner could see the unfiltered or half-filtered list.
                    Thread.Sleep(SearchSettleMilliseconds);

                    // The original untrimmed names are matched, not the search text, so a
                    // surname-only search still requires the first name to appear in the row.
                    if (SelectMatchingPatientRow(noahWindow, surname, firstName, skipMatches))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception exception)
            {
                AppLog.Error("NoahUserInterface: searching NOAH's patient browser failed: "
                    + exception.GetType().Name + " - " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// What to search NOAH's patient browser for: the full name first,
        /// then the surname alone when it differs from that.
        /// </summary>
        private static IEnumerable<string> SearchTextsToTry(string surname, string firstName)
        {
            string trimmedSurname = (surname ?? string.Empty).Trim();
            string trimmedFirst = (firstName ?? string.Empty).Trim();

            // With an empty first name this equals the surname, and the second search below is
            // skipped as a duplicate. For "Berg" and "Anna" the texts tried are "Berg Anna" and
            // then "Berg".
            string both = (trimmedSurname + " " + trimmedFirst).Trim();
            if (both.Length > 0)
            {
                yield return both;
            }

            if (trimmedSurname.Length > 0 && trimmedSurname != both)
            {
                yield return trimmedSurname;
            }
        }

        /// <summary>
        /// The PART_SearchTextBox control is found by its AutomationId, not
        /// by its name.
        /// </summary>
        private static bool TypeIntoPatientSearchBox(AutomationElement noahWindow, string searchText)
        {
            AutomationElement searchBox = noahWindow.FindFirst(
                TreeScope.Descendants,
                new PropertyCondition(AutomationElement.AutomationIdProperty, PatientSearchBoxAutomationId));

            if (searchBox == null)
            {
                AppLog.Error("NoahUserInterface: NOAH has no control with AutomationId '"
                    + PatientSearchBoxAutomationId + "', so its patient browser cannot be searched. "
                    + "It may have been renamed in a newer NOAH.");
                return false;
            }

            object pattern;
            if (!searchBox.TryGetCurrentPattern(ValuePattern.Pattern, out pattern))
            {
                AppLog.Error("NoahUserInterface: NOAH's patient search box cannot be set from here.");
                return false;
            }

            // SetValue changes the search box's value directly, so NOAH
            // filters its list itself. Nothing is typed as keystrokes, which
            // would depend on which control had focus at that instant.
            ((ValuePattern)pattern).SetValue(searchText);

            // Only the number of space-separated terms is logged, so no patient name is written to
            // the log file.
            AppLog.Info("NoahUserInterface: searched NOAH's patient browser ("
                + searchText.Split(' ').Length + " term(s)).");
            return true;
        }

        /// <summary>
        /// Selects a NOAH patient-list row whose cells match both the surname
        /// and the first name, passing over the first skipMatches matches.
        ///
        /// Which patient the selected row turns out to be is for the caller
        /// to confirm.
        /// </summary>
        private static bool SelectMatchingPatientRow(
            AutomationElement noahWindow, string surname, string firstName,
            int skipMatches)
        {
            // Only called after the search box has been filled in, so NOAH
            // has already filtered its list.
            AutomationElementCollection rows = noahWindow.FindAll(
                TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.DataItem));

            // Counts every matching row seen, including skipped ones; after the increment, found -
            // 1 is the zero-based index of the selected match.
            int found = 0;
            foreach (AutomationElement row in rows)
            {
                if (RowNamesMatch(row, surname, firstName))
                {
                    // Several rows can carry the same names, so the caller
                    // asks again with skipMatches + 1 after rejecting each
                    // one, which walks the whole candidate set in turn.
                    if (found++ < skipMatches)
                    {
                        continue;
                    }

                    object pattern;
                    if (!row.TryGetCurrentPattern(SelectionItemPattern.Pattern, out pattern))
                    {
                        AppLog.Error("NoahUserInterface: a matching patient row cannot be selected from here.");
                        return false;
                    }

                    ((SelectionItemPattern)pattern).Select();

                    // NOAH loads the selected row's record after the Select
                    // call returns, so it is given time to settle before
                    // anything acts on it.
                    Thread.Sleep(SelectionSettleMilliseconds);

                    AppLog.Info("NoahUserInterface: selected a matching patient row in NOAH's browser "
                        + "(match " + (found - 1) + "). Whether it is the right patient is for the caller to "
                        + "confirm through the API.");
                    return true;
                }
            }

            // rows.Count counts every DataItem in the window, matching or not.
            AppLog.Info("NoahUserInterface: NOAH's patient browser shows " + rows.Count
                + " row(s), none matching that name" + (skipMatches > 0 ? " beyond the " + skipMatches + " already tried" : "") + ".");
            return false;
        }

        /// <summary>
        /// Whether the cell text contains the name, ignoring case. An empty
        /// name never matches.
        /// </summary>
        private static bool ContainsName(string cellText, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            // Current-culture comparison lets case-insensitive matching follow the workstation's
            // language rules for letters outside ASCII.
            return cellText.IndexOf(name.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private static bool RowNamesMatch(
            AutomationElement row, string surname, string firstName)
        {
            try
            {
                AutomationElementCollection cells = row.FindAll(
                    TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text));

                // An empty name counts as matched from the start, since ContainsName would never
                // match it.
                bool surnameMatched = string.IsNullOrWhiteSpace(surname);
                bool firstNameMatched = string.IsNullOrWhiteSpace(firstName);

                // Each non-empty cell satisfies at most one of the two names,
                // the surname first.
                foreach (AutomationElement cell in cells)
                {
                    string cellText = (cell.Current.Name ?? string.Empty).Trim();
                    if (cellText.Length == 0)
                    {
                        continue;
                    }

                    // Because one cell cannot satisfy both names, a single cell holding "Berg
                    // Anna" does not alone match surname Berg and first name Anna.
                    if (!surnameMatched && ContainsName(cellText, surname))
                    {
                        surnameMatched = true;
                    }
                    else if (!firstNameMatched && ContainsName(cellText, firstName))
                    {
                        firstNameMatched = true;
                    }
                }

                return surnameMatched && firstNameMatched;
            }
            catch (ElementNotAvailableException)
            {
                // NOAH re-rendered the browser between enumerating the rows
                // and reading this one's cells. A row that has vanished
                // cannot match.
                return false;
            }
        }

        /// <summary>
        /// Brings NOAH's main window to the front, restoring it first if it
        /// is minimised.
        /// </summary>
        public static bool BringNoahToFront()
		{
            Process noah = FindNoahProcessWithAWindow();
            if (noah == null)
            {
                AppLog.Info("NoahUserInterface: NOAH is not running, or has no window to bring forward.");
                return false;
            }

            // FindNoahProcessWithAWindow only returns processes with a non-zero main-window
            // handle.
            IntPtr handle = noah.MainWindowHandle;

            if (IsIconic(handle))
            {
                ShowWindow(handle, SW_RESTORE);
            }

            // Windows may refuse to take the foreground; the result is only logged, and true is
            // returned whenever NOAH's window was found.
            bool raised = SetForegroundWindow(handle);
            AppLog.Info("NoahUserInterface: brought NOAH forward (SetForegroundWindow returned "
                + raised + ").");
            return true;
        }

        /// <summary>
        /// Opens NOAH's new-patient form by invoking its Add Patient control.
        /// The form is left open for the operator; this module never writes
        /// a field and never dismisses it.
        /// </summary>
        public static bool OpenAddPatientDialog(out int textBoxesWithNoFormOpen)
        {
            return OpenPatientDialog(AddPatientAutomationId, "Add Patient", out textBoxesWithNoFormOpen);
        }

        /// <summary>
        /// Opens NOAH's form for editing the selected patient's record.
        /// </summary>
        public static bool OpenEditPatientDialog(out int textBoxesWithNoFormOpen)
        {
            return OpenPatientDialog(EditPatientAutomationId, "Edit Patient", out textBoxesWithNoFormOpen);
        }

        /// <returns>The runtime ids of every edit box NOAH is showing.</returns>
        public static HashSet<string> SnapshotTextBoxIds()
        {
            // Ordinal comparison, because runtime ids are joined integers and not text in any
            // language.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            Process noah = FindNoahProcessWithAWindow();
            if (noah == null)
            {
                return ids;
            }

            try
            {
                AutomationElement noahWindow = FindNoahWindowElement(noah.Id);
                if (noahWindow == null)
                {
                    return ids;
                }

                foreach (AutomationElement textBox in noahWindow.FindAll(
                    TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit)))
                {
                    ids.Add(RuntimeIdText(textBox));
                }
            }
            catch (Exception exception)
            {
                AppLog.Error("NoahUserInterface: NOAH's text boxes could not be listed: "
                    + exception.GetType().Name + " - " + exception.Message);
                // An empty set is what ReadBackPatientFormNames takes as unreadable, so a partial
                // listing is never handed on.
                ids.Clear();
            }
            return ids;
        }

        /// <summary>
        /// Reads back the name NOAH is showing once its patient form has
        /// come up: the surname must be shown in a text box that was not
        /// there before, and the first name in another such box.
        ///
        /// The form is re-read until it shows this patient or the read-back
        /// time runs out.
        /// </summary>
        public static FormNameCheck ReadBackPatientFormNames(
            string surname, string firstName, HashSet<string> textBoxIdsBeforeTheForm)
        {
            // An empty snapshot would make every edit box look new, so it is refused rather than
            // compared against.
            if (string.IsNullOrWhiteSpace(surname) || string.IsNullOrWhiteSpace(firstName)
                || textBoxIdsBeforeTheForm == null || textBoxIdsBeforeTheForm.Count == 0)
            {
                return FormNameCheck.Unreadable;
            }

            DateTime deadline = DateTime.UtcNow + FormReadBackTimeout;
            FormNameCheck latest = FormNameCheck.Unreadable;
            while (true)
            {
                latest = ReadBackPatientFormNamesOnce(
                    surname.Trim(), firstName.Trim(), textBoxIdsBeforeTheForm);
                if (latest == FormNameCheck.ShowsThisPatient || DateTime.UtcNow >= deadline)
                {
                    return latest;
                }
                // Only a positive result ends the loop early; other names or an unreadable form
                // are retried until the deadline, in case NOAH is still filling the form in.
                Thread.Sleep(PollInterval);
            }
        }

        private static FormNameCheck ReadBackPatientFormNamesOnce(
            string surname, string firstName, HashSet<string> textBoxIdsBeforeTheForm)
        {
            Process noah = FindNoahProcessWithAWindow();
            if (noah == null)
            {
                return FormNameCheck.Unreadable;
            }

            try
            {
                AutomationElement noahWindow = FindNoahWindowElement(noah.Id);
                if (noahWindow == null)
                {
                    return FormNameCheck.Unreadable;
                }

                List<string> newTexts = new List<string>();
                foreach (AutomationElement textBox in noahWindow.FindAll(
                    TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit)))
                {
                    // Boxes that existed before the form opened are ignored, so a search box still
                    // holding the name cannot count as the form showing it.
                    if (textBoxIdsBeforeTheForm.Contains(RuntimeIdText(textBox)))
                    {
                        continue;
                    }

                    object pattern;
                    if (textBox.TryGetCurrentPattern(ValuePattern.Pattern, out pattern))
                    {
                        newTexts.Add((((ValuePattern)pattern).Current.Value ?? string.Empty).Trim());
                    }
                }

                if (newTexts.Count == 0)
                {
                    // Reading nothing back is not the same as reading a
                    // different name back.
                    return FormNameCheck.Unreadable;
                }

                // The first box equal to the surname is taken; the first name must then be in a
                // different box, so one box holding both names does not pass.
                int match = newTexts.FindIndex((string shown) =>
                    string.Equals(shown, surname, StringComparison.OrdinalIgnoreCase));
                if (match >= 0)
                {
                    for (int i = 0; i < newTexts.Count; i++)
                    {
                        if (i != match && string.Equals(newTexts[i], firstName, StringComparison.OrdinalIgnoreCase))
                        {
                            return FormNameCheck.ShowsThisPatient;
                        }
                    }
                }
                return FormNameCheck.ShowsOtherNames;
            }
            catch (Exception exception)
            {
                AppLog.Error("NoahUserInterface: NOAH's patient form could not be read back: "
                    + exception.GetType().Name + " - " + exception.Message);
                return FormNameCheck.Unreadable;
            }
        }

        /// <summary>
        /// A runtime id identifies an element only while it exists; joined with dots, it makes a
        /// comparable key for the set.
        /// </summary>
        private static string RuntimeIdText(AutomationElement element)
        {
            int[] id = element.GetRuntimeId();
            return id == null ? string.Empty : string.Join(".", id);
        }

        private static bool OpenPatientDialog(string automationId, string whatItIs, out int textBoxesWithNoFormOpen)
        {
            // Reported as unavailable until a readable count is taken below.
            textBoxesWithNoFormOpen = -1;
            Process noah = FindNoahProcessWithAWindow();
            if (noah == null)
            {
                AppLog.Info("NoahUserInterface: cannot open " + whatItIs + " - NOAH is not running.");
                return false;
            }

            try
            {
                AutomationElement noahWindow = FindNoahWindowElement(noah.Id);
                if (noahWindow == null)
                {
                    AppLog.Error("NoahUserInterface: NOAH's window did not appear in the automation tree within "
                        + WindowSearchTimeout.TotalSeconds + "s.");
                    return false;
                }

                // Searches the whole descendant tree, so the first control with this AutomationId
                // anywhere in the window is used.
                AutomationElement button = noahWindow.FindFirst(
                    TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.AutomationIdProperty, automationId));

                if (button == null)
                {
                    AppLog.Error("NoahUserInterface: no control with AutomationId '" + automationId + "' in this NOAH. "
                        + "It may have been renamed in a newer version - the operator must click " + whatItIs + " by hand.");
                    return false;
                }

                if (!button.Current.IsEnabled)
                {
                    AppLog.Info("NoahUserInterface: NOAH's " + whatItIs + " button is disabled just now.");
                    return false;
                }

                object pattern;
                if (!button.TryGetCurrentPattern(InvokePattern.Pattern, out pattern))
                {
                    AppLog.Error("NoahUserInterface: the " + whatItIs + " control does not support being invoked. "
                        + "The operator must click it by hand.");
                    return false;
                }

                // The count is taken and remembered BEFORE the invoke, so it can
                // later be compared against the state with the form open.
                int textBoxesBefore = CountTextBoxes(noahWindow);
                if (textBoxesBefore == -1)
                {
                    // NOAH's window could not be read at all, so a form
                    // appearing could not be told apart afterwards.
                    AppLog.Error("NoahUserInterface: NOAH's window could not be read, so the " + whatItIs
                        + " form was not opened. The operator must click it themselves.");
                    return false;
                }

                textBoxesWithNoFormOpen = textBoxesBefore;

                ((InvokePattern)pattern).Invoke();

                // The form's appearance is CONFIRMED here rather than assumed
                // from the invoke returning cleanly.
                if (!WaitForPatientFormToAppear(noahWindow, textBoxesBefore))
                {
                    AppLog.Error("NoahUserInterface: NOAH was asked to open its " + whatItIs
                        + " form but none appeared within " + FormAppearTimeout.TotalSeconds
                        + "s. The operator must click it by hand.");
                    return false;
                }

                AppLog.Info("NoahUserInterface: NOAH's " + whatItIs + " form is open in front of the operator.");
                return true;
            }
            catch (ElementNotAvailableException exception)
            {
                // The window went away between the search and the invoke.
                AppLog.Error("NoahUserInterface: NOAH's window went away while opening "
                    + whatItIs + ": " + exception.Message);
                return false;
            }
            catch (Exception exception)
            {
                AppLog.Error("NoahUserInterface: could not open NOAH's " + whatItIs + " form: "
                    + exception.GetType().Name + " - " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// True once NOAH shows more text boxes than it did before the invoke.
        /// A count that cannot be read (-1) is not treated as a rise.
        /// </summary>
        private static bool WaitForPatientFormToAppear(AutomationElement noahWindow, int textBoxesBefore)
        {
            // With a 200 ms poll and an eight-second timeout this reads the window up to about 40
            // times.
            DateTime deadline = DateTime.UtcNow + FormAppearTimeout;
            while (DateTime.UtcNow < deadline)
            {
                // Sleeps before the first read, since the form cannot appear the instant Invoke
                // returns.
                Thread.Sleep(200);
                int textBoxesNow = CountTextBoxes(noahWindow);
                if (textBoxesNow > textBoxesBefore)
                {
                    return true;
                }
            }
            return false;
        }

        /// <returns>
        /// NOAH's text-box count right now, or -1 when NOAH is not running or
        /// its window cannot be read.
        /// </returns>
        public static int CountTextBoxesNow()
        {
            Process noah = FindNoahProcessWithAWindow();
            if (noah == null)
            {
                return -1;
            }

            AutomationElement noahWindow = FindNoahWindowElement(noah.Id);
            return noahWindow == null ? -1 : CountTextBoxes(noahWindow);
        }

        /// <summary>
        /// Waits for NOAH's patient form to come up, seen as the text-box
        /// count rising above textBoxesWhenClosed.
        ///
        /// Returns true once the count rises, or false at the timeout, or
        /// as soon as NOAH stops running. A count of -1 is treated as
        /// "cannot see", not as a count.
        /// </summary>
        public static bool WaitForPatientFormToOpen(int textBoxesWhenClosed, TimeSpan timeout)
        {
            // Returns false at once when NOAH or its window cannot be found, even if the timeout
            // has not passed.
            Process noah = FindNoahProcessWithAWindow();
            if (noah == null)
            {
                return false;
            }

            AutomationElement noahWindow = FindNoahWindowElement(noah.Id);
            if (noahWindow == null)
            {
                return false;
            }

            DateTime deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(PollInterval);

                // Checked by name, so any running Noah4 process keeps the wait going.
                if (!IsNoahRunning())
                {
                    return false;
                }

                int textBoxes = CountTextBoxes(noahWindow);
                // An unreadable count of -1 is never taken as the form opening.
                if (textBoxes != -1 && textBoxes > textBoxesWhenClosed)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Waits until NOAH shows no more text boxes than it did before the
        /// form opened - that is, until the form has been closed, one way or
        /// another.
        ///
        /// A -1 text-box count is treated as "still open" and waited through.
        /// Returns false only at the timeout.
        /// </summary>
        public static bool WaitForPatientFormToClose(int textBoxesWhenClosed, TimeSpan timeout)
        {
            // Unlike opening, a missing NOAH or window counts as closed, because the form cannot
            // outlive the process.
            Process noah = FindNoahProcessWithAWindow();
            if (noah == null)
            {
                // NOAH itself is gone (the form would have gone with it), so
                // there is nothing to wait for.
                return true;
            }

            AutomationElement noahWindow = FindNoahWindowElement(noah.Id);
            if (noahWindow == null)
            {
                return true;
            }

            DateTime deadline = DateTime.UtcNow + timeout;

            bool timingReported = false;

            while (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(PollInterval);

                if (!IsNoahRunning())
                {
                    return true;
                }

                // Each check reads the whole window, and that cost adds to the poll interval in
                // the time it takes to notice the form closing.
                Stopwatch timer = Stopwatch.StartNew();
                int textBoxes = CountTextBoxes(noahWindow);
                timer.Stop();

                if (!timingReported)
                {
                    timingReported = true;

                    // Reported once: how long one full read of NOAH's window takes.
                    AppLog.Info(string.Format(
                        "NoahUserInterface: watching for NOAH's form to close; one check costs {0} ms, "
                        + "so the patient is noticed within about {1} ms of the operator closing it.",
                        (int)timer.Elapsed.TotalMilliseconds,
                        (int)(timer.Elapsed.TotalMilliseconds + PollInterval)));
                }

                // With 12 boxes before opening, the form counts as closed once 12 or fewer are
                // seen; -1 keeps the wait going.
                if (textBoxes != -1 && textBoxes <= textBoxesWhenClosed)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>A count of -1 is unreadable, not zero.</summary>
        private static int CountTextBoxes(AutomationElement noahWindow)
        {
            // The caller cannot tell an element that vanished from any other failure; both give
            // -1, which callers must never compare as a count.
            try
            {
                return noahWindow.FindAll(
                    TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit)).Count;
            }
            catch (ElementNotAvailableException)
            {
                return -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }
        /// <summary>
        /// Instances without a main window are skipped, so a Noah4 process that is only starting or
        /// closing is passed over; among several with windows, the first in process order is used.
        /// </summary>
        private static Process FindNoahProcessWithAWindow()
        {
            Process[] instances = Process.GetProcessesByName(NoahProcessName);
            foreach (Process instance in instances)
            {
                if (instance.MainWindowHandle != IntPtr.Zero)
                {
                    return instance;
                }
            }

            return null;
        }

        private static AutomationElement FindNoahWindowElement(int processId)
        {
            DateTime deadline = DateTime.UtcNow + WindowSearchTimeout;
            PropertyCondition matchByProcess = new PropertyCondition(AutomationElement.ProcessIdProperty, processId);
            while (DateTime.UtcNow < deadline)
            {
                // Only direct children of the desktop are searched, so NOAH's top-level window
                // must be in the automation tree for this to succeed.
                AutomationElement byProcess = AutomationElement.RootElement.FindFirst(TreeScope.Children, matchByProcess);
                if (byProcess != null)
                {
                    return byProcess;
                }

                // Retried every 200 ms until WindowSearchTimeout, since the window may appear in
                // the tree a little after the process has a handle.
                Thread.Sleep(200);
            }
            return null;
        }

        /// <summary>How long the form is re-read while it does not yet show this patient.</summary>
        private static readonly TimeSpan FormReadBackTimeout = TimeSpan.FromSeconds(3);

        /// <summary>The outcome of reading NOAH's patient form back after it came up.</summary>
        public enum FormNameCheck
        {
            ShowsThisPatient,
            ShowsOtherNames,
            Unreadable,
        }

        /// <summary>
        /// How long to let NOAH settle on the selected patient's record
        /// before anything acts on it. NOAH loads the selection after
        /// Select() returns.
        /// </summary>
        private const int SelectionSettleMilliseconds = 1500;
        private const string PatientSearchBoxAutomationId = "PART_SearchTextBox";
        /// <summary>
        /// Tried once per search text, so a search that falls back to the surname alone waits
        /// twice.
        /// </summary>
        private const int SearchSettleMilliseconds = 700;
    }
}
