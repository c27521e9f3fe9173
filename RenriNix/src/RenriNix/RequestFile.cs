/*
 * Reads a test request from request.json and checks every field before anything acts on it. Read
 * loads the file as UTF-8, deserializes it with JavaScriptSerializer, and passes the top-level
 * object to Parse. Parse does not stop at the first fault: it appends one message per fault to the
 * caller's problems list and returns a TestRequestFile only when that list is empty at the end.
 * The request_id is passed out as soon as it is valid, so a caller can still name the request it
 * rejects. Small helpers trim text, bound its length and reject control and line-separator
 * characters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace RenriNix
{
    /// <summary>
    /// The patient a test request is for.
    ///
    /// source_system together with patient_index builds the external patient key
    /// <c>source_system + ":" + patient_index</c>.
    /// </summary>
    internal sealed class RequestPatient
    {
        public string PatientIndex;
        public string FirstName;
        public string LastName;
        public DateTime DateOfBirth;
        /// <summary>
        /// Either null or one of "M", "F" or "O" in upper case.
        /// </summary>
        public string Gender;
        public string SsIdNumber;
        public string PassportNumber;
        public string Company;
        public string UnitDepartment;
        public string JobDescription;
        public string EmployeeNumber;
    }

    internal sealed class TestRequestFile
    {
        /// <summary>
        /// Compared ordinally, so the case must match exactly.
        /// </summary>
        public const string ExpectedSchema = "cyvovia-test-request";
        public const int ExpectedVersion = 1;

        /// <summary>1-64 letters, digits, - and _.</summary>
        private static readonly Regex IdentifierPattern = new Regex(@"^[A-Za-z0-9_\-]{1,64}$");

        /// <summary>
        /// patient_index is used verbatim inside the external patient key. Dots are
        /// allowed; spaces are not.
        /// </summary>
        private static readonly Regex PatientIndexPattern = new Regex(@"^[A-Za-z0-9_\.\-]{1,64}$");

        /// <summary>
        /// Up to 40 characters, and unlike patient_index it allows no dots.
        /// </summary>
        private static readonly Regex SourceSystemPattern = new Regex(@"^[A-Za-z0-9_\-]{1,40}$");

        /// <summary>
        /// Matched ignoring case, so any spelling of a reserved name is rejected.
        /// </summary>
        private static readonly string[] ReservedSourceSystems = { "NOAH" };

        public string RequestId;
        public string SourceSystem;
        public string RequestedBy;
        public RequestPatient Patient;
        /// <summary>
        /// Kept when tests_to_return is missing or blank.
        /// </summary>
        public string TestsToReturn = "this_visit";
        /// <summary>
        /// Holds each known test once, in the order it first appears.
        /// </summary>
        public List<string> RequestedTests = new List<string>();

        /// <summary>
        /// The key the patient is identified by: source_system in lower case, a
        /// colon, and the patient's id in that system.
        /// </summary>
        public string ExternalPatientKey
        {
            // This is only usable after Parse succeeds, because a null SourceSystem or Patient
            // throws here. Only the source system is lowercased: "Clinic-A" with index "P.12"
            // gives "clinic-a:P.12".
            get { return SourceSystem.ToLowerInvariant() + ":" + Patient.PatientIndex; }
        }

        /// <summary>
        /// Names are matched case-sensitively.
        /// </summary>
        private static readonly string[] KnownTests = { "pure_tone", "speech", "tympanometry" };

        /// <summary>The allowed values of tests_to_return.</summary>
        public static readonly string[] TestsToReturnChoices =
        {
            "this_visit",
            "not_yet_sent",
            "all"
        };

        /// <summary>
        /// Reads request.json.
        ///
        /// Returns null with details in problems when the file is missing or
        /// faulty; the caller then rejects the request instead of guessing.
        /// </summary>
        public static TestRequestFile Read(string path, List<string> problems, out string requestIdIfReadable)
        {
            // Cleared first so every early return leaves it null.
            requestIdIfReadable = null;

            string text;
            try
            {
                text = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception exception)
            {
                TestRequestLog.Error("TestRequestFile: request.json could not be read", exception);
                problems.Add("request.json could not be read: " + exception.Message);
                return null;
            }

            object root;
            try
            {
                // JavaScriptSerializer gives objects as Dictionary<string, object>, and numbers as
                // int, long or decimal, which is why Integer handles those three.
                root = new JavaScriptSerializer().DeserializeObject(text);
            }
            catch (Exception exception)
            {
                TestRequestLog.Error("TestRequestFile: request.json is not valid JSON", exception);
                problems.Add("request.json is not valid JSON: " + exception.Message);
                return null;
            }

            Dictionary<string, object> values = root as Dictionary<string, object>;
            if (values == null)
            {
                problems.Add("request.json must hold one JSON object.");
                return null;
            }

            return Parse(values, problems, out requestIdIfReadable);
        }

        public static TestRequestFile Parse(Dictionary<string, object> root, List<string> problems, out string requestIdIfReadable)
        {
            requestIdIfReadable = null;
            TestRequestFile request = new TestRequestFile();

            if (!string.Equals(Text(root, "schema"), ExpectedSchema, StringComparison.Ordinal))
            {
                problems.Add("schema must be \"cyvovia-test-request\".");
            }

            // A missing or non-numeric version yields null, and null != 1 is true, so it is
            // reported. A version of 1.0 passes because Integer accepts a whole decimal, while the
            // string "1" does not pass.
            int? version = Integer(root, "version");
            if (version != ExpectedVersion)
            {
                problems.Add("version must be " + ExpectedVersion + ".");
            }

            request.RequestId = Text(root, "request_id");
            // Text trims, so " abc " is accepted as "abc". A non-string value reads as missing.
            if (request.RequestId == null || !IdentifierPattern.IsMatch(request.RequestId))
            {
                problems.Add("request_id is required: 1-64 characters A-Z a-z 0-9 - _.");
            }
            else
            {
                // Set only when the id is valid, even if other fields fail later.
                requestIdIfReadable = request.RequestId;
            }

            request.SourceSystem = Text(root, "source_system");
            if (request.SourceSystem == null || !SourceSystemPattern.IsMatch(request.SourceSystem))
            {
                problems.Add("source_system is required: 1-40 characters, letters, digits, - and _ (no spaces).");
            }
            else if (ReservedSourceSystems.Any(reserved
                         => string.Equals(reserved, request.SourceSystem, StringComparison.OrdinalIgnoreCase)))
            {
                problems.Add(
                    "source_system \"" + request.SourceSystem
                    + "\" is reserved for BelvaDex's own integration.");
            }

            // When the field is missing or null, RequestedTests stays empty without a problem
            // being recorded.
            if (root.TryGetValue("requested_tests", out object testsObject) && testsObject != null)
            {
                IEnumerable tests = testsObject as IEnumerable;
                // A string is IEnumerable, so it has to be excluded here or its characters would
                // be walked as items.
                if (tests == null || testsObject is string)
                {
                    problems.Add("requested_tests must be a list.");
                }
                else
                {
                    foreach (object item in tests)
                    {
                        string name = item as string;
                        if (name == null || !KnownTests.Contains(name))
                        {
                            // One message is added per bad item. ["speech", "x", "y"] adds the
                            // same message twice and leaves RequestedTests as [speech].
                            problems.Add("requested_tests may only contain \"pure_tone\", \"speech\" and \"tympanometry\".");
                            continue;
                        }

                        if (!request.RequestedTests.Contains(name))
                        {
                            request.RequestedTests.Add(name);
                        }
                    }
                }
            }

            request.RequestedBy = OptionalText(root, "requested_by", 200, problems);

            string testsToReturn = Text(root, "tests_to_return");
            // A blank value keeps the default. Matching is case-sensitive, so "ALL" is rejected.
            if (!string.IsNullOrEmpty(testsToReturn))
            {
                if (TestsToReturnChoices.Contains(testsToReturn))
                {
                    request.TestsToReturn = testsToReturn;
                }
                else
                {
                    problems.Add("tests_to_return must be \"this_visit\", \"not_yet_sent\" or \"all\" (or left out).");
                }
            }

            if (!root.ContainsKey("patient") || !(root["patient"] is Dictionary<string, object> patientValues))
            {
                problems.Add("patient is required (an object).");
                // A problem was just added, so this always yields null. The patient fields are not
                // checked.
                return problems.Count == 0 ? request : null;
            }

            RequestPatient patient = new RequestPatient();

            patient.PatientIndex = Text(patientValues, "patient_index");
            if (patient.PatientIndex == null || !PatientIndexPattern.IsMatch(patient.PatientIndex))
            {
                problems.Add("patient.patient_index is required: 1-64 characters A-Z a-z 0-9 . - _ (no spaces).");
            }

            patient.FirstName = RequiredText(patientValues, "patient.first_name", "first_name", 100, problems);
            patient.LastName = RequiredText(patientValues, "patient.last_name", "last_name", 100, problems);

            string dateText = Text(patientValues, "date_of_birth");
            // The format is exact: "1980-1-5" fails and "1980-01-05" passes.
            if (dateText == null || !DateTime.TryParseExact(
                    dateText,
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime dateOfBirth))
            {
                problems.Add("patient.date_of_birth is required as YYYY-MM-DD.");
            }
            else if (dateOfBirth > DateTime.Today || dateOfBirth.Year < 1880)
            {
                // The date is checked against the local date today, so a birth date later than
                // today, or before 1880, is refused.
                problems.Add("patient.date_of_birth is not a possible date of birth.");
            }
            else
            {
                patient.DateOfBirth = dateOfBirth;
            }

            string gender = Text(patientValues, "gender");
            if (!string.IsNullOrEmpty(gender))
            {
                // Trimmed and uppercased, so " m " is stored as "M".
                string code = gender.Trim().ToUpperInvariant();
                if (code == "M" || code == "F" || code == "O")
                {
                    patient.Gender = code;
                }
                else
                {
                    problems.Add("patient.gender must be \"M\", \"F\" or \"O\" (or left out).");
                }
            }

            // The prefix makes messages read "patient.company ..." and so on, to match the JSON
            // path.
            patient.SsIdNumber = OptionalText(patientValues, "ss_id_number", 64, problems, "patient.");
            patient.PassportNumber = OptionalText(patientValues, "passport_number", 64, problems, "patient.");
            patient.Company = OptionalText(patientValues, "company", 100, problems, "patient.");
            patient.UnitDepartment = OptionalText(patientValues, "unit_department", 100, problems, "patient.");
            patient.JobDescription = OptionalText(patientValues, "job_description", 100, problems, "patient.");
            patient.EmployeeNumber = OptionalText(patientValues, "employee_number", 64, problems, "patient.");

            request.Patient = patient;
            // Counts every problem in the list, including any the caller added before calling, so
            // a list that was not empty at the start always yields null.
            return problems.Count == 0 ? request : null;
        }

        private static string Text(Dictionary<string, object> values, string key)
        {
            if (!values.TryGetValue(key, out object value) || value == null)
            {
                return null;
            }

            // A non-string value, such as a number, reads as missing. For required fields it is
            // then reported as "is required", whereas OptionalText says "must be text".
            return (value as string)?.Trim();
        }

        private static int? Integer(Dictionary<string, object> values, string key)
        {
            if (!values.TryGetValue(key, out object value) || value == null)
            {
                return null;
            }

            if (value is int number)
            {
                return number;
            }

            if (value is long number64)
            {
                // A value outside the int range is no int, rather than wrapped around into one.
                return number64 >= int.MinValue && number64 <= int.MaxValue ? (int)number64 : (int?)null;
            }

            // Only whole decimals are accepted: 1.0 becomes 1, and 1.5 becomes null.
            if (value is decimal decimalNumber && decimal.Truncate(decimalNumber) == decimalNumber
                && decimalNumber >= int.MinValue && decimalNumber <= int.MaxValue)
            {
                return (int)decimalNumber;
            }

            return null;
        }

        private static string RequiredText(
            Dictionary<string, object> values,
            string displayName,
            string key,
            int maximumLength,
            List<string> problems)
        {
            string text = Text(values, key);
            // Whitespace-only text counts as missing because Text has already trimmed it.
            if (string.IsNullOrEmpty(text))
            {
                problems.Add(displayName + " is required.");
                return null;
            }

            if (text.Length > maximumLength || HasLineBreak(text))
            {
                problems.Add(displayName + " must be one line of at most " + maximumLength + " characters.");
                return null;
            }

            return text;
        }

        private static string OptionalText(
            Dictionary<string, object> values,
            string key,
            int maximumLength,
            List<string> problems,
            string displayPrefix = "")
        {
            if (!values.TryGetValue(key, out object value) || value == null)
            {
                return null;
            }

            string text = (value as string)?.Trim();
            if (text == null)
            {
                problems.Add(displayPrefix + key + " must be text.");
                return null;
            }

            // A value that is empty after trimming is treated as left out, not as a problem.
            if (text.Length == 0)
            {
                return null;
            }

            // The length is counted in UTF-16 code units after trimming.
            if (text.Length > maximumLength || HasLineBreak(text))
            {
                problems.Add(displayPrefix + key + " must be one line of at most " + maximumLength + " characters.");
                return null;
            }

            return text;
        }

        private static bool HasLineBreak(string text)
        {
            foreach (char character in text)
            {
                // Every control character counts, not only CR and LF, so a tab inside a name is
                // rejected too.
                if (char.IsControl(character))
                {
                    return true;
                }

                UnicodeCategory category = char.GetUnicodeCategory(character);
                // Also catches the Unicode line and paragraph separators, U+2028 and U+2029, which
                // are not control characters.
                if (category == UnicodeCategory.LineSeparator || category == UnicodeCategory.ParagraphSeparator)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
