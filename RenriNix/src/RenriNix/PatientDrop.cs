using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace RenriNix
{
    /// <summary>
    /// Hands a patient to BelvaDex as a filed document: a manifest dropped into
    /// its filed-documents outbox, from which BelvaDex creates or updates the
    /// patient record under a per-source folder.
    /// </summary>
    /// <remarks>
    /// The drop is a zip encrypted with DPAPI (LocalMachine scope), so the
    /// patient's details do not sit on disk in plain text.
    /// </remarks>
    internal static class PatientDrop
    {
        /// <summary>
        /// The form that makes the record.
        /// </summary>
        public const string PatientFormKey = "Linked patient";

        /// <summary>
        /// The form's control holding the external patient key, used to
        /// recognise the same patient again.
        /// </summary>
        private const string DedupControl = "EditExternalPatientKey";

        /// <param name="sourceSystem">The system the patient comes from.</param>
        /// <returns>the folder GUID the record is filed under.</returns>
        public static string FolderIdFor(string sourceSystem)
        {
            // Trimmed and lower-cased so "Lab A" and " lab a " share one folder; a null source
            // gives the same folder as an empty one.
            string seed = "belvadex-test-request-folder:" + (sourceSystem ?? string.Empty).Trim().ToLowerInvariant();
            // A fixed 12-character prefix and 20 hex characters of the hash:
            // a 32-character GUID.
            return ("DEAFC0DE5452" + Sha1Hex(seed).Substring(0, 20)).ToUpperInvariant();
        }

        /// <summary>
        /// SHA-1 of "formKey:externalKey", with the key case- and
        /// whitespace-insensitive, so the same patient key always gives the
        /// same record id.
        /// </summary>
        public static string DeterministicRecordId(string formKey, string externalKey)
        {
            // Only spaces and tabs are removed; other whitespace inside the key is kept and
            // changes the id.
            string normalised = (externalKey ?? string.Empty)
                .Trim().ToUpperInvariant().Replace(" ", string.Empty).Replace("\t", string.Empty);
            // A SHA-1 hex string is 40 characters; the first 32 are kept so the id has the shape
            // of a GUID without dashes.
            return Sha1Hex(formKey + ":" + normalised).Substring(0, 32).ToUpperInvariant();
        }

        private static string Sha1Hex(string seed)
        {
            // Lower-case hex, two characters per byte: 20 bytes give 40 characters.
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
                var text = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    text.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                }

                return text.ToString();
            }
        }

        /// <summary>
        /// The dropped manifest: the [FiledDocument] section describing where and
        /// how the record is filed, then [RecordFields] holding the patient
        /// through the form's own controls.
        /// </summary>
        public static string BuildManifest(TestRequestFile request)
        {
            RequestPatient patient = request.Patient;
            string folderId = FolderIdFor(request.SourceSystem);
            var text = new StringBuilder();

            text.Append("[FiledDocument]\n");
            text.Append("RootObjectType=otPatient\n");
            text.Append("FolderPath=").Append(OneLine(request.SourceSystem)).Append('\n');
            text.Append("FolderId=").Append(folderId).Append('\n');
            text.Append("RecordFormGuid=").Append(PatientFormKey).Append('\n');
            text.Append("RecordObjectType=otPatient\n");
            text.Append("RecordDedupControl=").Append(DedupControl).Append('\n');
            text.Append("RecordDescription=").Append(OneLine(Description(patient))).Append('\n');
            text.Append("PlainFolder=1\n");
            text.Append("MoveExistingToFolder=1\n");
            // Matches the folder id above, so a record already in this source's folder is left
            // where it is.
            text.Append("KeepIfAlreadyInsideFolderId=").Append(folderId).Append('\n');
            // Update the record already holding this patient instead of making a
            // duplicate, but refuse when the date of birth differs.
            text.Append("UpdateExistingFields=1\n");
            // The date of birth is the check that turns a key match into a refusal; WasRefused
            // reports it as patient-mismatch.
            text.Append("RefuseIfExistingFieldsDiffer=DateEditDOB\n");
            // Empty on purpose: the patient is in the manifest itself.
            text.Append("PayloadFile=\n");

            text.Append("\n[RecordFields]\n");
            // The external key written here is the same one hashed into the record id returned by
            // Write, so both always agree.
            text.Append(DedupControl).Append('=').Append(OneLine(request.ExternalPatientKey)).Append('\n');
            text.Append("EditExternalPatientNumber=").Append(OneLine(patient.PatientIndex)).Append('\n');
            text.Append("EditLinkedSystem=").Append(OneLine(request.SourceSystem)).Append('\n');
            text.Append("EditName=").Append(OneLine(patient.FirstName)).Append('\n');
            text.Append("EditSurname=").Append(OneLine(patient.LastName)).Append('\n');
            // Written as yyyy-MM-dd with the invariant culture, so the PC's regional settings
            // never change the date format.
            text.Append("DateEditDOB=").Append(patient.DateOfBirth.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('\n');
            string gender = GenderWord(patient.Gender);
            if (gender != null)
            {
                // An unknown gender is left as the form's own default rather
                // than invented.
                text.Append("ComboGender=").Append(gender).Append('\n');
            }

            // The optional fields are written only when they have a value.
            AppendIfPresent(text, "EditIDNumber", patient.SsIdNumber);
            AppendIfPresent(text, "KuduEditPassportNumber", patient.PassportNumber);
            AppendIfPresent(text, "EditCompany", patient.Company);
            AppendIfPresent(text, "EditDepartment", patient.UnitDepartment);
            AppendIfPresent(text, "EditJobTitle", patient.JobDescription);
            AppendIfPresent(text, "EditEmployeeNumber", patient.EmployeeNumber);
            return text.ToString();
        }

        /// <summary>
        /// Encrypt the manifest, write it into the filed-documents outbox, and return
        /// the record id and the drop's full path — the path is what the caller passes
        /// to <see cref="WaitUntilConsumed"/>.
        /// </summary>
        public static string Write(TestRequestFile request, out string dropPath)
        {
            // Created on every call; doing so for an existing folder does nothing.
            Directory.CreateDirectory(AdapterPaths.FiledDocumentsOutbox);

            byte[] encryptedBytes;
            using (var buffer = new MemoryStream())
            {
                // leaveOpen is true so the buffer can still be read after the archive is disposed.
                using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    // The zip is finished only when the archive is disposed, so the bytes are
                    // taken after the inner using ends.
                    using (Stream out1 = archive.CreateEntry("manifest.ini").Open())
                    {
                        // UTF-8 without a byte order mark, so the first byte of the manifest is
                        // the opening bracket.
                        byte[] utf8 = new UTF8Encoding(false).GetBytes(BuildManifest(request));
                        out1.Write(utf8, 0, utf8.Length);
                    }
                }

                // LocalMachine scope lets any account on this PC, BelvaDex's included, decrypt the
                // drop, but not another PC.
                encryptedBytes = ProtectedData.Protect(
                    buffer.ToArray(), null, DataProtectionScope.LocalMachine);
            }

            // Write under a temporary name, then move, so a half-written drop is
            // never seen as a .geodrop.
            string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            // Millisecond stamp plus request id keeps two drops for one request apart unless they
            // are written in the same millisecond.
            string finalPath = Path.Combine(AdapterPaths.FiledDocumentsOutbox,
                "testrequest-" + request.RequestId + "-" + stamp + ".geodrop");
            string scratchPath = Path.Combine(AdapterPaths.FiledDocumentsOutbox,
                "testrequest-" + request.RequestId + "-" + stamp + ".tmp");
            // The .tmp name keeps the unfinished file out of the .geodrop pattern until the move.
            File.WriteAllBytes(scratchPath, encryptedBytes);
            // Move within one folder is a rename, so the .geodrop appears complete in one step; an
            // existing file of that name makes it throw.
            File.Move(scratchPath, finalPath);
            dropPath = finalPath;

            string recordId = DeterministicRecordId(PatientFormKey, request.ExternalPatientKey);
            TestRequestLog.Info("PatientDrop: wrote " + Path.GetFileName(finalPath)
                + " for request " + request.RequestId + "; the record id will be " + recordId + ".");
            return recordId;
        }

        /// <summary>
        /// Poll until BelvaDex has taken the exact drop this instance wrote, that is
        /// until the file is gone, or until the timeout passes.
        /// </summary>
        public static bool WaitUntilConsumed(string dropPath, TimeSpan timeout)
        {
            // The deadline uses UTC, so a local clock change during the wait does not shorten or
            // stretch it.
            DateTime deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    // Gone from the outbox means taken, whether BelvaDex imported or refused it;
                    // WasRefused tells the two apart.
                    if (!File.Exists(dropPath))
                    {
                        return true;
                    }
                }
                catch (IOException)
                {
                    // The timeout still bounds the wait.
                }

                System.Threading.Thread.Sleep(100);
            }

            TestRequestLog.Info("PatientDrop: BelvaDex had not taken " + Path.GetFileName(dropPath)
                + " after " + timeout.TotalSeconds + " s.");
            return false;
        }

        /// <summary>
        /// After a drop has been taken, look for it in BelvaDex's "CouldNotImport"
        /// folder beside the outbox and read the reason file written with it.
        /// </summary>
        /// <returns>true and the operator's message when BelvaDex refused the
        /// drop; false when it was not refused.</returns>
        public static bool WasRefused(string dropPath, out string message)
        {
            message = null;
            try
            {
                // The refused copy keeps the drop's file name, in a CouldNotImport folder inside
                // the outbox.
                string refusedFolder = Path.Combine(Path.GetDirectoryName(dropPath), "CouldNotImport");
                string drop = Path.Combine(refusedFolder, Path.GetFileName(dropPath));
                if (!File.Exists(drop))
                {
                    return false;
                }

                string reasonFile = drop + ".reason.txt";
                string reason = string.Empty;
                // Up to ten reads a tenth of a second apart, about one second at most, until a
                // non-empty reason appears.
                for (int attempt = 0; attempt < 10 && reason.Length == 0; attempt++)
                {
                    try
                    {
                        if (File.Exists(reasonFile))
                        {
                            reason = File.ReadAllText(reasonFile).Trim();
                        }
                    }
                    catch (IOException)
                    {
                        // Still held by BelvaDex: read again below; the drop is refused either way.
                    }

                    if (reason.Length == 0)
                    {
                        // The reason file may follow the drop a moment later.
                        System.Threading.Thread.Sleep(100);
                    }
                }

                // Reasons are compared ignoring case; an empty or unrecognised reason gets the
                // general message.
                if (string.Equals(reason, "patient-mismatch", StringComparison.OrdinalIgnoreCase))
                {
                    message = "Patient mismatch: BelvaDex already holds this patient_index with a different date of birth, so the request was refused. Correct the patient in the calling system, or ask BelvaDex support.";
                }
                else if (string.Equals(reason, "patient-mismatch-unreadable", StringComparison.OrdinalIgnoreCase))
                {
                    message = "Patient mismatch: BelvaDex holds a record for this patient_index whose date of birth it cannot read, so it cannot confirm it is the same person and refused the request. Ask BelvaDex support.";
                }
                else
                {
                    message = "BelvaDex refused the patient. Support can see the reason in BelvaDex's FiledDocumentIngestion log.";
                }

                // Answered: take it out of the queue so the same refusal is not
                // reported again.
                AtomicFile.TryDelete(drop);
                AtomicFile.TryDelete(reasonFile);
                TestRequestLog.Error("PatientDrop: BelvaDex refused " + Path.GetFileName(dropPath)
                    + (reason.Length > 0 ? " (" + reason + ")" : "") + ".");
                return true;
            }
            catch (Exception ex)
            {
                TestRequestLog.Error("PatientDrop: could not check whether BelvaDex refused the hand-off", ex);
                return false;
            }
        }

        /// <summary>
        /// The record's label in BelvaDex's tree: surname, first name, date of
        /// birth and gender.
        /// </summary>
        private static string Description(RequestPatient patient)
        {
            var text = new StringBuilder();
            // A missing surname gives an empty start, so the label may begin with ", first name".
            text.Append(patient.LastName ?? string.Empty);
            if (!string.IsNullOrEmpty(patient.FirstName))
            {
                text.Append(", ").Append(patient.FirstName);
            }

            text.Append(" - ").Append(patient.DateOfBirth.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            string gender = GenderWord(patient.Gender);
            if (gender != null)
            {
                text.Append(' ').Append(gender);
            }

            return text.ToString();
        }

        private static string GenderWord(string code)
        {
            // Only upper-case M, F and O are recognised; any other code, null included, gives
            // null.
            switch (code)
            {
                case "M": return "Male";
                case "F": return "Female";
                case "O": return "Other";
                default: return null;
            }
        }

        private static void AppendIfPresent(StringBuilder text, string control, string value)
        {
            // Whitespace-only values count as absent and leave the control out of the manifest.
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            text.Append(control).Append('=').Append(OneLine(value)).Append('\n');
        }

        /// <summary>
        /// A manifest value must never end a line early, so line breaks become
        /// spaces.
        /// </summary>
        private static string OneLine(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // A CR LF pair becomes two spaces; the ends are then trimmed.
            return value.Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }
}
