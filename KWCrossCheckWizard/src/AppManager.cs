/*
 * Holds process-wide static values that the main window fills in at start-up and other pages read,
 * plus helpers that pick the report folder and build a timestamped report file name. The class is
 * a lazily created singleton, but every value lives in a static member, so the values are shared
 * whether or not an instance has been created.
 */
using System;

namespace KWCrossCheckWizard
{
    internal class AppManager
    {
        private static AppManager _appManager;
        public static bool Touched = false;

        /// <summary>
        /// Passed as the job name whenever the main window or start page logs an error.
        /// </summary>
        internal const string JOB_NAME = "KWCrossCheck";

        public static int StartThreshold { get; internal set; }

        public static string SelectedProfile { get; internal set; }

        public static string TestComment { get; internal set; }

        public static Guid InstallationId { get; internal set; }

        public static string CurrentProfile { get; set; }

        public static string CurrentSubdivision { get; internal set; }

        public static string CurrentVersion { get; internal set; }

        public static string CurrentDivision { get; internal set; }

        public static string CurrentUserName { get; internal set; }

        public static string Current { get; internal set; }

        /// <summary>
        /// If the debug data folder two levels above the base directory exists, it is used,
        /// otherwise the base directory.
        /// </summary>
        public static string PDF_FOLDER()
        {
            // Debug path
            if (System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "..\\..\\" + "Data\\Apps\\CyvoVia\\X-check_tests\\"))
                return AppDomain.CurrentDomain.BaseDirectory + "..\\..\\" + "Data\\Apps\\CyvoVia\\X-check_tests\\";
            else // release path
                return AppDomain.CurrentDomain.BaseDirectory + "\\";
        }

        public static string X_checkReportName()
        {
            // The name has one-second resolution, so a report made at 14:05:09 ends in
            // "--14-05-09.pdf", and two calls within the same second return the same name.
            return "X-check_" + DateTime.Now.ToString("yyyy-MM-dd--HH-mm-ss") + ".pdf";
        }

        public static string WindowName { get; internal set; }

        private AppManager()
        {
        }

        public static AppManager GetInstance()
        {
            // The first call creates the instance, and every later call returns that same object.
            if (_appManager == null)
            {
                _appManager = new AppManager();
            }
            return _appManager;
        }
    }
}
