using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalneLor
{
    /// <summary>
    /// Site settings for the module, kept in plain INI text so that a value which turns out to be
    /// wrong in the field - most importantly patient_form_key, which has to match the site's MOS
    /// configuration and cannot be discovered by the module - can be corrected without rebuilding
    /// or re-deploying the DLL.
    ///
    /// Every value has a working default: a missing or unreadable file must never stop the module
    /// loading, and the file is written out with those defaults on first run so there is always
    /// something to edit.
    /// </summary>
    internal sealed class Settings
    {
        public const string AppFolderName = "ZalneLor";

        /// <summary>
        /// This default is used when the key is missing or empty in the file, and when the file
        /// cannot be read.
        /// </summary>
        public string PatientFormKey = "NOAH patient";

        /// <summary>
        /// Set once MigrateLegacyPatientFormKey has run. It exists so that choosing the ordinary patient form deliberately is never
        /// rewritten on a later launch. Do not drop it: without it a site that wants "Default" back
        /// could not have it, because this file would move the key again on every load.
        /// </summary>
        public bool PatientFormKeyMigrated;
        public string MosExecutablePath = string.Empty;
        public int MosStartTimeoutSeconds = 90;
        /// <summary>
        /// How long to wait for BelvaDex to file the patient, in seconds.
        /// </summary>
        public int PatientCreateTimeoutSeconds = 30;

        /// <summary>
        /// Which test to open on the patient once BelvaDex has one.
        ///
        /// Empty - the default - stops there: the patient is shown and the operator chooses the
        /// next test.
        /// </summary>
        public string StartTestPluginFolder = "";

        /// <summary>
        /// CommonApplicationData is shared by all users of the machine, so every account reads and
        /// writes the same settings file.
        /// </summary>
        public static string AppFolder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "BelvaDex",
                    "Apps",
                    AppFolderName);
            }
        }

        public static string OutboxFolder
        {
            get { return Path.Combine(AppFolder, "FiledDocumentsOutbox"); }
        }

        private static string SettingsPath
        {
            get { return Path.Combine(AppFolder, "settings.ini"); }
        }

        public static Settings Load()
        {
            Settings settings = new Settings();
            try
            {
                if (!File.Exists(SettingsPath))
                {
                    WriteDefaults();
                    // A new file is written with the migrated flag already set. The defaults are
                    // returned without running the migration.
                    return settings;
                }

                // Section headers are skipped, not tracked, so a known key is honoured under any
                // section. If a key repeats, the last occurrence wins.
                foreach (string raw in File.ReadAllLines(SettingsPath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == ';' || line[0] == '#' || line[0] == '[')
                    {
                        continue;
                    }
                    int split = line.IndexOf('=');
                    // Lines without '=', or with an empty key before it, are ignored.
                    if (split <= 0)
                    {
                        continue;
                    }
                    string key = line.Substring(0, split).Trim();
                    // Only the first '=' splits, so a value may itself contain '='.
                    string value = line.Substring(split + 1).Trim();
                    // An empty PatientFormKey keeps the default. The other text keys accept an
                    // empty value as set.
                    if (key.Equals("PatientFormKey", StringComparison.OrdinalIgnoreCase) && value.Length > 0)
                    {
                        settings.PatientFormKey = value;
                    }
                    else if (key.Equals("MosExecutablePath", StringComparison.OrdinalIgnoreCase))
                    {
                        settings.MosExecutablePath = value;
                    }
                    else if (key.Equals("MosStartTimeoutSeconds", StringComparison.OrdinalIgnoreCase))
                    {
                        settings.MosStartTimeoutSeconds = ParseInt(value, settings.MosStartTimeoutSeconds);
                    }
                    else if (key.Equals("PatientCreateTimeoutSeconds", StringComparison.OrdinalIgnoreCase))
                    {
                        settings.PatientCreateTimeoutSeconds = ParseInt(value, settings.PatientCreateTimeoutSeconds);
                    }
                    else if (key.Equals("StartTestPluginFolder", StringComparison.OrdinalIgnoreCase))
                    {
                        settings.StartTestPluginFolder = value;
                    }
                    else if (key.Equals("PatientFormKeyMigratedToNoahForm", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the exact text "1" counts as set. "true" or " 1" after trimming of
                        // the raw line still has to be exactly 1.
                        settings.PatientFormKeyMigrated = value == "1";
                    }
                }
                AppLog.Info("Settings: loaded from " + SettingsPath);
                // The migration runs only after a successful read. If reading throws part-way,
                // values parsed before the failure are kept and no migration happens.
                MigrateLegacyPatientFormKey(settings);
            }
            catch (Exception ex)
            {
                AppLog.Error("Settings: could not be read; using defaults", ex);
            }
            return settings;
        }

        /// <summary>
        /// Moves a site that still carries the old <c>Default</c> value onto the
        /// read-only NOAH patient form.
        ///
        /// It moves ONLY on an exact, case-insensitive "Default", so a site that has since pointed
        /// this at its own form under a new name is never overruled, and only once - the flag it
        /// sets stops a deliberate reversion to Default from being reverted again.
        /// </summary>
        private static void MigrateLegacyPatientFormKey(Settings settings)
        {
            if (settings.PatientFormKeyMigrated)
            {
                return;
            }
            // Write regenerates the whole file from these fields. Unknown keys and any
            // hand-written comments are lost the first time either branch runs.
            if (!string.Equals(settings.PatientFormKey, PatientHandoff.LegacyPatientFormKey, StringComparison.OrdinalIgnoreCase))
            {
                // Already pointed somewhere deliberate; mark it done so this check stays a single string comparison per launch.
                settings.PatientFormKeyMigrated = true;
                Write(settings);
                return;
            }
            AppLog.Info("Settings: PatientFormKey was \"" + PatientHandoff.LegacyPatientFormKey + "\", which is the default this file was written with before the read-only \"NOAH patient\" form existed. Moving it to \"NOAH patient\" so NOAH patients are filed against the form that mirrors NOAH's own fields. This happens once; set it back by hand if this site wants the ordinary patient form.");
            settings.PatientFormKey = "NOAH patient";
            settings.PatientFormKeyMigrated = true;
            Write(settings);
        }

        private static int ParseInt(string value, int fallback)
        {
            int parsed;
            // Non-numeric or out-of-range text keeps the previous value. Zero and negative numbers
            // are accepted as written.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }

        private static void WriteDefaults()
        {
            // A file that never existed is not one that said "Default".
            Write(new Settings { PatientFormKeyMigrated = true });
        }

        private static void Write(Settings settings)
        {
            try
            {
                // Creating the folder is needed on first run; nothing else creates it before this
                // write.
                Directory.CreateDirectory(AppFolder);
                StringBuilder text = new StringBuilder();
                text.AppendLine("; ZalneLor settings");
                text.AppendLine("; Written automatically on first run. Every value here has a working default;");
                text.AppendLine("; this file exists so a value can be corrected in the field without a new build.");
                text.AppendLine();
                text.AppendLine("[BelvaDex]");
                text.AppendLine("; Which BelvaDex form a NOAH patient is filed against. \"NOAH patient\" is the");
                text.AppendLine("; read-only form that mirrors the fields HIMSA lets a module read, and is the");
                text.AppendLine("; right one for a record BelvaDex cannot write back to NOAH. Set this to");
                text.AppendLine("; \"Default\" only if the site wants BelvaDex's ordinary patient form instead.");
                text.AppendLine("PatientFormKey=" + settings.PatientFormKey);
                text.AppendLine();
                text.AppendLine("; Set once the one-time move off the old \"Default\" key has been made. Leave it");
                text.AppendLine("; alone: it is what stops a deliberate choice of Default being overruled.");
                text.AppendLine("PatientFormKeyMigratedToNoahForm=" + (settings.PatientFormKeyMigrated ? "1" : "0"));
                text.AppendLine();
                text.AppendLine("; Full path to BelvaDex.exe. Leave blank to let the module find it from the");
                text.AppendLine("; installation registry, which is the normal case.");
                text.AppendLine("MosExecutablePath=" + settings.MosExecutablePath);
                text.AppendLine();
                text.AppendLine("; How long to wait for BelvaDex to start, in seconds.");
                text.AppendLine("MosStartTimeoutSeconds=" + settings.MosStartTimeoutSeconds.ToString(CultureInfo.InvariantCulture));
                text.AppendLine();
                text.AppendLine("; How long to wait for BelvaDex to file the patient, in seconds.");
                text.AppendLine("PatientCreateTimeoutSeconds=" + settings.PatientCreateTimeoutSeconds.ToString(CultureInfo.InvariantCulture));
                text.AppendLine();
                text.AppendLine("; Which test to open on the patient once they are on screen. Blank means open");
                text.AppendLine("; the patient and stop there, which is the default - the operator chooses what");
                text.AppendLine("; to do next. Name a test here (e.g. BelvaDexAudiometryPT) to have it open.");
                text.AppendLine("StartTestPluginFolder=" + settings.StartTestPluginFolder);
                // Written without a BOM, so the first line reads back as a comment and is skipped.
                // Any failure is logged, never thrown, in keeping with the rule that settings must
                // not stop the module loading.
                File.WriteAllText(SettingsPath, text.ToString(), new UTF8Encoding(false));
                AppLog.Info("Settings: wrote " + SettingsPath);
            }
            catch (Exception ex)
            {
                AppLog.Error("Settings: could not write the settings file", ex);
            }
        }
    }
}
