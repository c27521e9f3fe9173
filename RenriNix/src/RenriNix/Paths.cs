using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace RenriNix
{
    /// <summary>
    /// Where every file of the integration lives.
    /// </summary>
    internal static class AdapterPaths
    {
        /// <summary>Name of the integration.</summary>
        public const string AppName = "RenriNix";

        /// <summary>Registry key of the integration.</summary>
        public const string RegistryKeyPath = @"SOFTWARE\BelvaDex\TestRequest";

        /// <summary>
        /// The adapter's folder. <see cref="AppFolderAccess.EnsureFolders"/> grants
        /// the Users group Modify on it and everything underneath.
        /// </summary>
        public static readonly string AppFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelvaDex", "Apps", AppName);

        /// <summary>Filed documents, one per answered request.</summary>
        public static readonly string FiledDocumentsOutbox =
            Path.Combine(AppFolder, "FiledDocumentsOutbox");

        /// <summary>The request the adapter is currently working on.</summary>
        public static readonly string OpenRequestFile =
            Path.Combine(AppFolder, "OpenRequest.json");

        /// <summary>Exported parcels waiting to be picked up.</summary>
        public static readonly string ReturnParcelsFolder =
            Path.Combine(AppFolder, "ReturnParcels");

        /// <summary>Answers, one JSON file each.</summary>
        public static readonly string ReturnAnswersFolder =
            Path.Combine(AppFolder, "ReturnAnswers");

        /// <summary>Working folder.</summary>
        public static readonly string WorkFolder =
            Path.Combine(AppFolder, "Work");

        /// <summary>The app's own WebView2 browser profile for printing.</summary>
        public static readonly string PrintProfileFolder =
            Path.Combine(AppFolder, "WebView2PrintProfile");
    }

    /// <summary>
    /// Makes the adapter's folder readable and writable by the Users group, so
    /// every account that takes part in the integration can work in it.
    ///
    /// The grant drops nothing else: it adds one access rule, Users = Modify,
    /// inherited by everything beneath, and it is idempotent.
    /// </summary>
    internal static class AppFolderAccess
    {
        /// <summary>
        /// Create the known folders and make sure the Users group has
        /// Modify on the app folder and everything beneath it. Safe to call
        /// as often as needed. A failure to set the access rule is logged and
        /// swallowed.
        /// </summary>
        public static void EnsureFolders()
        {
            // AppFolder comes first so that the folders beneath it are created inside it before
            // the grant is checked.
            string[] folders = new string[]
            {
                AdapterPaths.AppFolder,
                AdapterPaths.FiledDocumentsOutbox,
                AdapterPaths.ReturnParcelsFolder,
                AdapterPaths.ReturnAnswersFolder,
                AdapterPaths.WorkFolder,
                AdapterPaths.PrintProfileFolder
            };

            foreach (string folder in folders)
            {
                Directory.CreateDirectory(folder);
            }

            try
            {
                // Identified by well-known SID rather than by name, so the grant also works on
                // Windows installations whose group names are translated.
                SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                DirectoryInfo appFolder = new DirectoryInfo(AdapterPaths.AppFolder);
                DirectorySecurity security = appFolder.GetAccessControl();
                // Only explicit rules are inspected; an inherited Users rule does not count, so an
                // explicit rule is still added below it.
                foreach (FileSystemAccessRule rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                {
                    // A rule counts only if it allows at least Modify and is inherited by both
                    // subfolders and files; a narrower existing rule does not stop a new one being
                    // added.
                    if (rule.IdentityReference.Equals(users)
                        && rule.AccessControlType == AccessControlType.Allow
                        && (rule.FileSystemRights & FileSystemRights.Modify) == FileSystemRights.Modify
                        && (rule.InheritanceFlags & (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit))
                            == (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit))
                    {
                        return;
                    }
                }

                // AddAccessRule may merge this with an existing Users allow rule; it never removes
                // other entries.
                security.AddAccessRule(new FileSystemAccessRule(
                    users,
                    FileSystemRights.Modify,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                // Needs the right to change permissions on the folder, so it usually fails for
                // ordinary users; the catch below covers that case.
                appFolder.SetAccessControl(security);
                TestRequestLog.Info("AppFolderAccess: granted Users Modify (inherited) on " + AdapterPaths.AppFolder + ".");
            }
            catch (Exception exception)
            {
                // The folders already exist by this point, so the only thing lost is the grant.
                TestRequestLog.Error(
                    "AppFolderAccess: could not set the shared access rule on "
                    + AdapterPaths.AppFolder + " (fine if the installer set it; a problem if MOS and the caller run as different accounts)",
                    exception);
            }
        }
    }
}
