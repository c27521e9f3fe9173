/*
 * Reads one return parcel from disk: decrypts it with DPAPI at LocalMachine scope, unpacks every
 * zip entry into memory keyed by file name, parses manifest.ini, and builds a ReturnParcel with
 * one ReturnNote per numbered Note section. The [Return] section supplies the parcel's identifying
 * fields and NoteCount, and each NoteN section names its data, summary and legend entries by file
 * name. Read does the work and calls ReadIni, Value and StripByteOrderMark as helpers. A missing
 * manifest, or a note whose data file is missing, throws InvalidDataException. Missing summary or
 * legend files only leave that text null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace RenriNix
{
    /// <summary>
    /// The reader for one return parcel: a DPAPI (LocalMachine) protected zip
    /// holding manifest.ini and the files of each note it names.
    /// </summary>
    internal sealed class ReturnParcel
    {
        /// <summary>
        /// Filled from the [Return] section of the manifest; each is null when its key is absent.
        /// </summary>
        public string RequestId;
        public string RecordId;
        public string ExternalKey;
        public string Outcome;
        public string MosVersion;
        public List<ReturnNote> Notes = new List<ReturnNote>();

        /// <summary>The patient's index as the external key carries it — everything
        /// after the first colon. Null when the key has no colon or is absent.</summary>
        public string PatientIndex
        {
            get
            {
                if (string.IsNullOrEmpty(ExternalKey))
                {
                    return null;
                }

                // Splits at the first colon only, so "mrn:12:34" gives "12:34", ":12345" gives
                // "12345" and "12345" gives null.
                int colon = ExternalKey.IndexOf(':');
                return colon >= 0 ? ExternalKey.Substring(colon + 1) : null;
            }
        }

        /// <summary>The kind of identifier the external key names (the part before
        /// the colon), lower case; null when absent.</summary>
        public string KeySource
        {
            get
            {
                if (string.IsNullOrEmpty(ExternalKey))
                {
                    return null;
                }

                int colon = ExternalKey.IndexOf(':');
                // Unlike PatientIndex, this requires colon > 0, so ":12345" gives null here even
                // though PatientIndex returns "12345"; "MRN:12345" gives "mrn".
                return colon > 0 ? ExternalKey.Substring(0, colon).ToLowerInvariant() : null;
            }
        }

        public static ReturnParcel Read(string path)
        {
            // Neither the read nor the decryption is caught here, so a missing file or a parcel
            // protected on another machine throws to the caller.
            byte[] cipher = System.IO.File.ReadAllBytes(path);
            byte[] zipBytes = ProtectedData.Unprotect(cipher, null, DataProtectionScope.LocalMachine);
            var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            using (var buffer = new MemoryStream(zipBytes))
            using (var archive = new ZipArchive(buffer, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    using (Stream stream = entry.Open())
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        // Entries are keyed by file name alone, case-insensitively, so folders
                        // inside the zip are ignored and a later entry with the same name replaces
                        // an earlier one.
                        entries[System.IO.Path.GetFileName(entry.FullName)] = ms.ToArray();
                    }
                }
            }

            byte[] manifestBytes;
            if (!entries.TryGetValue("manifest.ini", out manifestBytes))
            {
                throw new InvalidDataException("The return parcel has no manifest.");
            }
            // The UTF-8 marker is removed before decoding because GetString keeps it as a leading
            // character, and then the first line would no longer start with '[' and its header
            // would be missed.
            Dictionary<string, Dictionary<string, string>> ini = ReadIni(Encoding.UTF8.GetString(StripByteOrderMark(manifestBytes)));

            var parcel = new ReturnParcel
            {
                RequestId = Value(ini, "Return", "RequestId"),
                RecordId = Value(ini, "Return", "RecordId"),
                ExternalKey = Value(ini, "Return", "ExternalKey"),
                Outcome = Value(ini, "Return", "Outcome"),
                MosVersion = Value(ini, "Return", "MosVersion")
            };
            int noteCount;
            // If NoteCount is missing or not a number, TryParse leaves 0, so the parcel has no
            // notes and no error is raised.
            int.TryParse(Value(ini, "Return", "NoteCount"), NumberStyles.Integer, CultureInfo.InvariantCulture, out noteCount);

            // Sections are numbered from 1, so NoteCount=2 reads Note1 and Note2; any Note section
            // beyond the count is ignored.
            for (int i = 1; i <= noteCount; i++)
            {
                string section = "Note" + i.ToString(CultureInfo.InvariantCulture);
                string dataFile = Value(ini, section, "DataFile");
                byte[] dataBytes;
                if (string.IsNullOrEmpty(dataFile) || !entries.TryGetValue(dataFile, out dataBytes))
                {
                    throw new InvalidDataException("The return parcel names test " + i + " but does not contain its data.");
                }

                byte[] summaryBytes = null;
                string summaryFile = Value(ini, section, "SummaryFile");
                // A null name is looked up as the empty string because a dictionary key cannot be
                // null; on a miss TryGetValue sets summaryBytes to null.
                entries.TryGetValue(summaryFile ?? string.Empty, out summaryBytes);

                byte[] legendBytes = null;
                string legendFile = Value(ini, section, "LegendFile");
                entries.TryGetValue(legendFile ?? string.Empty, out legendBytes);

                DateTime createdUtc;
                // The result is ignored, so an unparsable creation time becomes DateTime.MinValue.
                // A time with no zone is taken as UTC, and one with an offset is converted to UTC.
                DateTime.TryParse(Value(ini, section, "CreatedUtc"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out createdUtc);
                DateTime lastEditedUtc;
                if (!DateTime.TryParse(Value(ini, section, "LastEditedUtc"), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out lastEditedUtc))
                {
                    // No usable edit time: leave it at the earliest value rather
                    // than borrowing the creation time.
                    lastEditedUtc = DateTime.MinValue;
                }

                parcel.Notes.Add(new ReturnNote
                {
                    NoteId = Value(ini, section, "NoteId"),
                    Editor = Value(ini, section, "Editor"),
                    Caption = Value(ini, section, "Caption"),
                    CreatedUtc = createdUtc,
                    LastEditedUtc = lastEditedUtc,
                    OperatorName = Value(ini, section, "OperatorName"),
                    IsEarlier = Value(ini, section, "Earlier") == "1",
                    Revision = Value(ini, section, "Revision"),
                    CorrectedSinceLastReturn = Value(ini, section, "Corrected") == "1",
                    DataJson = Encoding.UTF8.GetString(StripByteOrderMark(dataBytes)),
                    SummaryHtml = summaryBytes == null ? null : Encoding.UTF8.GetString(StripByteOrderMark(summaryBytes)),
                    LegendHtml = legendBytes == null ? null : Encoding.UTF8.GetString(StripByteOrderMark(legendBytes))
                });
            }

            TestRequestLog.Info("ReturnParcel: request " + parcel.RequestId + ", record " + parcel.RecordId
                + ", outcome " + parcel.Outcome + ", " + parcel.Notes.Count + " test(s).");
            return parcel;
        }

        private static byte[] StripByteOrderMark(byte[] data)
        {
            // Checks for the three-byte UTF-8 marker EF BB BF. Shorter arrays and arrays without
            // the marker are returned unchanged rather than copied.
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            {
                var stripped = new byte[data.Length - 3];
                Array.Copy(data, 3, stripped, 0, stripped.Length);
                return stripped;
            }

            return data;
        }

        private static Dictionary<string, Dictionary<string, string>> ReadIni(string text)
        {
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // Keys that appear before any header go into the section named by the empty string.
            string current = string.Empty;
            sections[current] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.Trim();
                // Lines starting with ';' or '#' are comments.
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                {
                    continue;
                }

                // After trimming, a header must both start and end with a bracket. "[Note1" has no
                // closing bracket and no '=', so it is dropped entirely.
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    // A repeated header reuses the existing dictionary, so the two sections merge
                    // and a later duplicate key overwrites an earlier one.
                    if (!sections.ContainsKey(current))
                    {
                        sections[current] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }

                    continue;
                }

                int equals = line.IndexOf('=');
                // Splits at the first '=' only, so the value may itself contain '='. Lines without
                // '=' are skipped, and so are lines starting with '=', because their key would be
                // empty.
                if (equals > 0)
                {
                    sections[current][line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }

            return sections;
        }

        private static string Value(Dictionary<string, Dictionary<string, string>> ini, string section, string key)
        {
            Dictionary<string, string> values;
            string value;
            // A missing section and a missing key both give null, which callers treat as absent.
            if (!ini.TryGetValue(section, out values) || !values.TryGetValue(key, out value))
            {
                return null;
            }

            return value;
        }
    }

    /// <summary>
    /// One returned test note. DataJson is always set from the parcel, while SummaryHtml and
    /// LegendHtml are null when their files are not in the parcel.
    /// </summary>
    internal sealed class ReturnNote
    {
        public string NoteId;
        public string Editor;
        public string Caption;
        public DateTime CreatedUtc;

        /// <summary>When the note was last edited; DateTime.MinValue when the
        /// parcel gives no edit time.</summary>
        public DateTime LastEditedUtc;
        public string OperatorName;
        public string DataJson;
        public string SummaryHtml;
        public string LegendHtml;
        public bool IsEarlier;

        /// <summary>The note's revision as the parcel states it.</summary>
        public string Revision;

        /// <summary>True when the parcel marks the note as corrected since the
        /// record's last return.</summary>
        public bool CorrectedSinceLastReturn;
    }
}
