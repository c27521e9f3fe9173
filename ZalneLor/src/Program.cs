using System;
using System.Windows.Forms;

namespace ZalneLor
{
    /// <summary>
    /// The module's start. The installer, BelvaDex and NOAH run it:
    ///   /register, /unregister                 the installer and uninstaller;
    ///   /alreadyinnoah &lt;query.ini&gt;            BelvaDex asks which tests NOAH already holds;
    ///   /newpatient &lt;folderId&gt; &lt;folderName&gt;  BelvaDex's New record in the NOAH folder;
    ///   /editpatient &lt;query.ini&gt;              BelvaDex's Edit NOAH record;
    ///   /send &lt;send.ini&gt;                      BelvaDex hands one record's tests to NOAH;
    ///   (no arguments)                         NOAH's CyvoVia button, or NOAH showing a stored result.
    /// The exit code is the job's result.
    /// </summary>
    internal static class Program
    {
        /// <summary>Operator texts held until the job ends.</summary>
        private static readonly System.Collections.Generic.List<string> MessagesAtTheEnd = new System.Collections.Generic.List<string>();

        [STAThread]
        private static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty;
            string first = args.Length > 1 ? args[1] : null;
            try
            {
                switch (mode)
                {
                    case "/register":
                        return Register();
                    case "/unregister":
                        NoahModuleRegistration.Unregister();
                        return 0;
                    case "/alreadyinnoah":
                        return AlreadyInNoahQuery.Run(first);
                    case "/newpatient":
                        return PatientSync.AddPatientThroughNoah(first, args.Length > 2 ? args[2] : null);
                    case "/editpatient":
                        return PatientSync.EditPatientThroughNoah(first);
                    case "/send":
                        return SendToNoah.Run(first);
                    case "":
                        return RunFromNoah();
                    default:
                        AppLog.Error("Program: unknown command line '" + string.Join(" ", args) + "'.");
                        return 1;
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Program: " + mode + " failed", ex);
                ShowMessage("The CyvoVia module could not finish: " + ex.Message);
                return 1;
            }
            finally
            {
                foreach (string text in MessagesAtTheEnd)
                {
                    Show(text);
                }
            }
        }

        /// <summary>Registers the module with NOAH, refusing where NOAH is not installed.</summary>
        private static int Register()
        {
            string version;
            if (!NoahModuleRegistration.IsNoahInstalled(out version))
            {
                AppLog.Error("Program: NOAH 4 is not installed; the module was not registered.");
                ShowMessage("NOAH 4 is not installed on this PC, so the CyvoVia module could not be registered with it.\r\n\r\n" +
                            "Install NOAH 4, then run the installer again.");
                return 1;
            }
            AppLog.Info("Program: NOAH " + version + " is installed.");
            NoahModuleRegistration.Register();
            return 0;
        }

        /// <summary>
        /// NOAH launched the module: with an existing action it shows that stored result; with none
        /// (the CyvoVia button) it files the patient NOAH has selected into BelvaDex.
        /// </summary>
        private static int RunFromNoah()
        {
            string refusal;
            NoahSession connection = NoahSession.ConnectWaitingForOtherCopy(TimeSpan.FromSeconds(15), out refusal);
            if (connection == null)
            {
                AppLog.Error("Program: could not connect to NOAH - " + refusal);
                ShowMessage("The CyvoVia module could not connect to NOAH: " + refusal);
                return 1;
            }
            using (NoahSession noah = connection)
            {
                try
                {
                    NoahLaunchContext launch = noah.LaunchContext;
                    if (launch.IsViewRequest)
                    {
                        ShowMessage(StoredResultSummary.Describe(launch.ExistingAction.GetPublicData(), launch.DataTypeCode,
                            launch.DataFormat, launch.ActionCreatedUtc, launch.ExistingAction.Description));
                        return 0;
                    }
                    if (launch.IsPrintRequest)
                    {
                        AppLog.Info("Program: NOAH asked for a print; this module prints nothing.");
                        return 0;
                    }
                    NoahPatient patient = noah.GetCurrentPatient();
                    if (patient == null)
                    {
                        AppLog.Error("Program: the CyvoVia button was pressed with no patient selected in NOAH.");
                        ShowMessage("No patient is selected in NOAH. Select the patient, then click the CyvoVia button again.");
                        return 1;
                    }
                    return PatientSync.FilePatientIntoMos(noah, patient, Settings.Load());
                }
                finally
                {
                    noah.Disconnect();
                }
            }
        }

        /// <summary>Operator text, shown when the job ends; the caller has logged it already.</summary>
        public static void ShowMessage(string text)
        {
            MessagesAtTheEnd.Add(text);
        }

        /// <summary>Logs logText, then shows text to the operator at once.</summary>
        public static void ShowMessageImmediately(string text, string logText)
        {
            AppLog.Info(logText);
            Show(text);
        }

        private static void Show(string text)
        {
            try
            {
                MessageBox.Show(text, "CyvoVia");
            }
            catch (Exception ex)
            {
                AppLog.Error("Program: the message could not be shown: " + text, ex);
            }
        }

        /// <summary>Whole seconds left until a UTC deadline; negative once it has passed.</summary>
        public static int SecondsLeftOf(DateTime deadlineUtc)
        {
            return (int)(deadlineUtc - DateTime.UtcNow).TotalSeconds;
        }
    }
}
