using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace ZalneLor
{
    /// <summary>
    /// Asks BelvaDex to create the patient by writing a DPAPI-protected drop file into its outbox
    /// folder, and checks afterwards whether BelvaDex took the drop or refused it.
    /// </summary>
    internal static class PatientHandoff
    {
        /// <summary>
        /// The MOS folder a patient is filed into.
        /// </summary>
        internal sealed class TargetFolder
        {
            public string Id;
            public string PathName;

            public static TargetFolder Default()
            {
                // The fixed NOAH folder. Every drop that names no other folder is filed under this
                // id and path.
                return new TargetFolder { Id = FolderId, PathName = FolderPath };
            }

            /// <summary>
            /// The folder BelvaDex reported; it falls back to the NOAH folder when BelvaDex did not
            /// report one.
            /// </summary>
            public static TargetFolder For(string folderId, string folderName)
            {
                if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(folderName))
                {
                    return Default();
                }
                // A reported id equal to the NOAH folder id, in any letter case, maps to Default.
                // The NOAH folder therefore always carries the path "NOAH", whatever name was
                // reported with it.
                if (string.Equals(folderId.Trim(), FolderId, StringComparison.OrdinalIgnoreCase))
                {
                    return Default();
                }
                // Id and name are trimmed so that surrounding spaces do not reach the drop as part
                // of the folder.
                return new TargetFolder { Id = folderId.Trim(), PathName = folderName.Trim() };
            }
        }

        private const string FolderPath = "NOAH";
        private const string FolderId = "DEAFC0DE00004E4F4148000000000001";
        internal const string LegacyPatientFormKey = "Default";
        private const string DedupControl = "EditExternalPatientKey";

        private const string KeyPrefix = "noah:";

        /// <summary>
        /// The record id expected for this patient in BelvaDex: a pure function of the patient
        /// form key and the NOAH patient GUID.
        /// </summary>
        public static string DeterministicRecordId(string patientFormKey, string noahPatientGuid)
        {
            // Only the GUID is canonicalised; the form key is used exactly as given. "NOAH
            // patient" and "noah patient" therefore give different ids. Example: key "NOAH
            // patient" with GUID " ab-c " hashes the text "NOAH patient:NOAH:AB-C".
            string canonical = patientFormKey + ":" + CanonicalKey(noahPatientGuid);
            using (SHA1 sha = SHA1.Create())
            {
                // UTF-8 bytes are hashed, so a non-ASCII form key changes the id in the same way
                // on every machine.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(canonical));
                StringBuilder text = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    // Two lowercase hex characters per byte, so SHA-1's 20 bytes give 40
                    // characters. The first 32 of them are kept.
                    text.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                }
                // 32 hex characters, uppercase.
                return text.ToString(0, 32).ToUpperInvariant();
            }
        }

        /// <summary>
        /// Both GUIDs under which this patient may already be addressable in BelvaDex: the one for
        /// the configured patient form key and the one for the old "Default" key.
        /// </summary>
        public static string[] CandidateRecordIds(string patientFormKey, string noahPatientGuid)
        {
            string current = DeterministicRecordId(patientFormKey, noahPatientGuid);
            string legacy = DeterministicRecordId(LegacyPatientFormKey, noahPatientGuid);
            // The two ids are equal when the configured key is itself "Default". Only one entry is
            // returned then, so callers never look up the same record twice.
            if (string.Equals(current, legacy, StringComparison.Ordinal))
            {
                return new[] { current };
            }
            return new[] { current, legacy };
        }

        /// <summary>
        /// Noah GUIDs are compared as the operator sees them in NOAH. Case and stray spaces must
        /// not turn one NOAH patient into a second BelvaDex patient.
        /// </summary>
        public static string CanonicalKey(string noahPatientGuid)
        {
            // The prefix is added before trimming and upper-casing, so it always comes out as
            // "NOAH:". A null GUID gives just "NOAH:". Inner spaces and tabs are removed too, so "
            // ab c\t" becomes "NOAH:ABC".
            return (KeyPrefix + (noahPatientGuid ?? string.Empty))
                .Trim()
                .ToUpperInvariant()
                .Replace(" ", string.Empty)
                .Replace("\t", string.Empty);
        }

        /// <summary>
        /// Writes the drop file for one patient and returns the record id BelvaDex will use for it.
        /// </summary>
        public static string Write(NoahPatient patient, string patientFormKey, string outboxFolder)
        {
            string dropPath;
            // The drop path is not needed by callers of this overload and is discarded.
            return Write(patient, patientFormKey, outboxFolder, out dropPath);
        }

        /// <summary>
        /// Builds the drop body for one patient without any file side effects.
        /// </summary>
        public static string BuildManifest(NoahPatient patient, string patientFormKey)
        {
            return BuildManifest(patient, patientFormKey, TargetFolder.Default());
        }

        /// <summary>
        /// The drop for one patient, filed into the given folder.
        /// </summary>
        public static string BuildManifest(NoahPatient patient, string patientFormKey, TargetFolder target)
        {
            // The check runs before anything is appended, so a null patient never yields a partial
            // body.
            if (patient == null)
            {
                throw new ArgumentNullException("patient");
            }

            StringBuilder text = new StringBuilder();
            text.Append("[FiledDocument]\n");
            text.Append("RootObjectType=otPatient\n");
            text.Append("FolderPath=").Append(target.PathName).Append('\n');
            text.Append("FolderId=").Append(target.Id).Append('\n');
            text.Append("RecordFormGuid=").Append(patientFormKey).Append('\n');
            text.Append("RecordObjectType=otPatient\n");
            text.Append("RecordDedupControl=").Append(DedupControl).Append('\n');
            // Every value goes through OneLine because the body is one key per line. A newline
            // inside a value would start a new key line.
            text.Append("RecordDescription=").Append(OneLine(patient.RecordDescription())).Append('\n');
            text.Append("PlainFolder=1\n");
            text.Append("MoveExistingToFolder=1\n");
            // This is always the NOAH folder id, even when the target is another folder.
            text.Append("KeepIfAlreadyInsideFolderId=").Append(FolderId).Append('\n');
            text.Append("AlsoAcceptFormGuid=").Append(LegacyPatientFormKey).Append('\n');
            text.Append("UpdateExistingFields=1\n");
            text.Append("PayloadFile=\n");
            text.Append("\n[RecordFields]\n");
            // The dedup value is the prefix plus the GUID as NOAH holds it, without
            // canonicalising.
            text.Append(DedupControl).Append('=').Append(KeyPrefix).Append(patient.Guid).Append('\n');
            text.Append("EditExternalPatientNumber=").Append(OneLine(patient.PatientNumber)).Append('\n');
            text.Append("EditName=").Append(OneLine(patient.FirstName)).Append('\n');
            text.Append("EditSurname=").Append(OneLine(patient.LastName)).Append('\n');
            if (patient.DateOfBirth.HasValue)
            {
                // The invariant culture keeps the date as yyyy-MM-dd on any regional setting, for
                // example 1950-03-07.
                text.Append("DateEditDOB=").Append(patient.DateOfBirth.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('\n');
            }

            string gender = MosGenderText(patient.Gender);
            if (gender != null)
            {
                text.Append("ComboGender=").Append(gender).Append('\n');
            }

            // Values NOAH does not have are left out rather than sent empty.
            AppendFieldIfPresent(text, "EditNoahTitle", patient.Title);
            AppendFieldIfPresent(text, "EditNoahSalutation", patient.Salutation);
            AppendFieldIfPresent(text, "EditNoahMiddleName", patient.MiddleName);
            AppendFieldIfPresent(text, "EditNoahSsNumber", patient.SsNumber);
            AppendFieldIfPresent(text, "EditNoahAddress1", patient.Address1);
            AppendFieldIfPresent(text, "EditNoahAddress2", patient.Address2);
            AppendFieldIfPresent(text, "EditNoahAddress3", patient.Address3);
            AppendFieldIfPresent(text, "EditNoahCity", patient.City);
            AppendFieldIfPresent(text, "EditNoahProvince", patient.Province);
            AppendFieldIfPresent(text, "EditNoahZip", patient.PostalCode);
            AppendFieldIfPresent(text, "EditNoahCountry", patient.Country);
            AppendFieldIfPresent(text, "EditNoahHomePhone", patient.HomeTelephone);
            AppendFieldIfPresent(text, "EditNoahWorkPhone", patient.WorkTelephone);
            AppendFieldIfPresent(text, "EditNoahMobilePhone", patient.MobileTelephone);
            AppendFieldIfPresent(text, "EditNoahEmail", patient.Email);
            AppendFieldIfPresent(text, "EditNoahPhysician", patient.Physician);
            AppendFieldIfPresent(text, "EditNoahReferral", patient.Referral);
            AppendFieldIfPresent(text, "EditNoahInsurance1", patient.Insurance1);
            AppendFieldIfPresent(text, "EditNoahInsurance2", patient.Insurance2);
            AppendFieldIfPresent(text, "EditNoahOther1", patient.Other1);
            AppendFieldIfPresent(text, "EditNoahOther2", patient.Other2);
            // Status is always sent, because both texts are non-empty.
            AppendFieldIfPresent(text, "EditNoahPatientStatus", patient.IsActive ? "Active" : "Not active");
            if (patient.CreatedInNoahUtc.HasValue)
            {
                // The value is formatted as stored; no time-zone conversion happens here.
                AppendFieldIfPresent(text, "EditNoahDateCreated", patient.CreatedInNoahUtc.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            }
            AppendFieldIfPresent(text, "EditNoahCreatedBy", patient.CreatedBy);
            return text.ToString();
        }

        /// <summary>
        /// The text BelvaDex's gender combo shows for a NOAH gender code, or null when none is sent.
        /// </summary>
        public static string MosGenderText(int noahGender)
        {
            switch (noahGender)
            {
                case 1:
                    return "Male";
                case 2:
                    return "Female";
                default:
                    // Unknown or not set: no gender is sent.
                    return null;
            }
        }

        private static void AppendFieldIfPresent(StringBuilder text, string controlName, string value)
        {
            // Null, empty and whitespace-only values all count as absent, so none of them produces
            // an empty key.
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }
            text.Append(controlName).Append('=').Append(OneLine(value)).Append('\n');
        }

        /// <summary>
        /// Waits until BelvaDex has taken the drop file away or the timeout has passed.
        /// </summary>
        public static bool WaitUntilDropIsConsumed(string dropPath, TimeSpan timeout)
        {
            if (string.IsNullOrEmpty(dropPath))
            {
                return false;
            }
            // With a zero or negative timeout the loop never runs, and the method logs and returns
            // false at once.
            DateTime deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    // BelvaDex removes the drop as it consumes it, so absence is the signal.
                    if (!File.Exists(dropPath))
                    {
                        return true;
                    }
                }
                catch (IOException)
                {
                    // Transiently locked while BelvaDex reads it; not an error, keep polling.
                }
                // The folder is polled every 100 ms. A 30 s timeout means about 300 checks.
                System.Threading.Thread.Sleep(100);
            }
            AppLog.Info("PatientHandoff: BelvaDex had not taken " + Path.GetFileName(dropPath)
                + " after " + timeout.TotalSeconds.ToString()
                + "s. It files drops on a timer, so this should still arrive shortly.");
            return false;
        }

        /// <summary>
        /// Whether BelvaDex moved the drop into CouldNotImport, which means it refused it.
        /// </summary>
        public static bool WasDropRefused(string dropPath)
        {
            if (string.IsNullOrEmpty(dropPath))
            {
                return false;
            }
            try
            {
                // A refused drop is looked for in a CouldNotImport subfolder beside it, under the
                // same file name.
                string refused = Path.Combine(Path.GetDirectoryName(dropPath), "CouldNotImport", Path.GetFileName(dropPath));
                if (!File.Exists(refused))
                {
                    return false;
                }
                AppLog.Error("PatientHandoff: BelvaDex refused " + Path.GetFileName(dropPath)
                    + " (moved to CouldNotImport); its reason is in FiledDocumentIngestion.log.");
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error("PatientHandoff: could not check whether BelvaDex refused the hand-off", ex);
                return false;
            }
        }

        public static string Write(NoahPatient patient, string patientFormKey, string outboxFolder, out string dropPath)
        {
            return Write(patient, patientFormKey, outboxFolder, TargetFolder.Default(), out dropPath);
        }

        /// <summary>
        /// Same as the four-argument Write, filing into the given folder rather than the default
        /// NOAH folder.
        /// </summary>
        public static string Write(NoahPatient patient, string patientFormKey, string outboxFolder, TargetFolder target, out string dropPath)
        {
            // The key is checked before the folder or any file is created, so a missing key leaves
            // nothing behind in the outbox.
            if (string.IsNullOrWhiteSpace(patientFormKey))
            {
                throw new ArgumentException("The MOS patient form key is not configured.", "patientFormKey");
            }

            // This does nothing when the folder already exists, and creates any missing parent
            // folders.
            Directory.CreateDirectory(outboxFolder);

            string manifest = BuildManifest(patient, patientFormKey, target);
            byte[] zipBytes;
            using (MemoryStream memory = new MemoryStream())
            {
                // leaveOpen is true so the memory stream stays usable after the archive closes.
                // The archive must be disposed before ToArray, because disposing is what writes
                // the zip's central directory.
                using (ZipArchive archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    ZipArchiveEntry entry = archive.CreateEntry("manifest.ini");
                    using (Stream stream = entry.Open())
                    {
                        // Written without a byte-order mark, so the first key is read as
                        // "[FiledDocument]" with no leading bytes.
                        byte[] bytes = new UTF8Encoding(false).GetBytes(manifest);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                zipBytes = memory.ToArray();
            }

            // Protected with DPAPI in LocalMachine scope.
            byte[] protectedBytes = ProtectedData.Protect(zipBytes, null, DataProtectionScope.LocalMachine);

            // The name is built from local time to the millisecond. Two drops in the same
            // millisecond get the same name, and the Move below then throws because the target
            // exists.
            string stem = string.Format(
                CultureInfo.InvariantCulture,
                "noah-{0:yyyyMMddHHmmssfff}",
                DateTime.Now);
            string path = Path.Combine(outboxFolder, stem + ".geodrop");
            // Write to a temp file and rename it into place. BelvaDex ingests
            // everything in this folder on its own schedule and would otherwise
            // see a half-written drop.
            string temporary = Path.Combine(outboxFolder, stem + ".tmp");
            File.WriteAllBytes(temporary, protectedBytes);
            // A rename within the same folder, so the drop appears under its .geodrop name only
            // once it is complete.
            File.Move(temporary, path);
            dropPath = path;
            // The id uses the configured key, not the legacy one. It matches the first entry of
            // CandidateRecordIds.
            string recordId = DeterministicRecordId(patientFormKey, patient.Guid);
            AppLog.Info(string.Format(
                "PatientHandoff: wrote {0} ({1} bytes) for NOAH patient {2}; MOS record id will be {3}",
                Path.GetFileName(path), protectedBytes.Length, patient.Guid, recordId));
            return recordId;
        }

        private static string OneLine(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // CR and LF each become a space before trimming, so "a\r\nb" becomes "a  b" with two
            // spaces.
            return value.Replace("\r", " ").Replace("\n", " ").Trim();
        }

    }
}
