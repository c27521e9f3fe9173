using System;
using System.Globalization;
using System.Text;

namespace ZalneLor
{
    /// <summary>
    /// The patient NOAH has selected, as NoahSession.GetCurrentPatient reads it.
    /// </summary>
    internal sealed class NoahPatient
    {
        /// <summary>NOAH's patient Guid, "D" format.</summary>
        public string Guid { get; set; }
        public string PatientNumber { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime? DateOfBirth { get; set; }
        /// <summary>NOAH's gender code: 1 male, 2 female, anything else unknown.</summary>
        public int Gender { get; set; }
        public string Title { get; set; }
        public string Salutation { get; set; }
        public string MiddleName { get; set; }
        public string SsNumber { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Address3 { get; set; }
        public string City { get; set; }
        public string Province { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
        public string HomeTelephone { get; set; }
        public string WorkTelephone { get; set; }
        public string MobileTelephone { get; set; }
        public string Email { get; set; }
        public string Physician { get; set; }
        public string Referral { get; set; }
        public string Insurance1 { get; set; }
        public string Insurance2 { get; set; }
        public string Other1 { get; set; }
        public string Other2 { get; set; }
        public bool IsActive { get; set; }
        public DateTime? CreatedInNoahUtc { get; set; }
        public string CreatedBy { get; set; }

        /// <summary>
        /// The record's description in BelvaDex, as the adapter writes it for its patients:
        /// "Last, First - yyyy-MM-dd Gender", leaving out what NOAH does not hold.
        /// </summary>
        public string RecordDescription()
        {
            var text = new StringBuilder(LastName ?? string.Empty);
            if (!string.IsNullOrEmpty(FirstName))
            {
                text.Append(", ").Append(FirstName);
            }
            if (DateOfBirth.HasValue)
            {
                text.Append(" - ").Append(DateOfBirth.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            string gender = PatientHandoff.MosGenderText(Gender);
            if (gender != null)
            {
                text.Append(' ').Append(gender);
            }
            return text.ToString();
        }
    }
}
