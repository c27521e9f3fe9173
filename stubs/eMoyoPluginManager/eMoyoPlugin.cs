// STAND-IN for the maker's plugin host (eMoyoPluginManager), which cannot be had here: the
// installation id and the error log that the cross-check wizard uses.
using System;
using System.IO;

namespace eMoyoPluginManager
{
    public static class eMoyoPlugin
    {
        static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "eMoyo");

        /// <summary>This installation's id, made once and kept in the host's folder.</summary>
        public static Guid InstallationId
        {
            get
            {
                string file = Path.Combine(Folder, "installation.id");
                Guid id;
                if (File.Exists(file) && Guid.TryParse(File.ReadAllText(file).Trim(), out id))
                    return id;
                id = Guid.NewGuid();
                Directory.CreateDirectory(Folder);
                File.WriteAllText(file, id.ToString());
                return id;
            }
        }

        /// <summary>Appends the error, with the job it happened in, to the host's error log.</summary>
        public static void logError(Exception ex, string job)
        {
            Directory.CreateDirectory(Folder);
            File.AppendAllText(Path.Combine(Folder, "errors.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + job + "] " + ex + Environment.NewLine);
        }
    }
}
