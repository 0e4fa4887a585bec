/*
 * Holds one person row parsed from a CSV import as plain auto-properties, with no logic of its
 * own. The nullable members (Gender, Height, Weight, PositionGuid, TempBannedDate, DOB) can be
 * left without a value, while the bool and int members default to false and 0.
 * PersonCsvRecordValidator checks PersonType against EmployeeNumber and PositionGuid, and checks
 * the two ban flags against BanStatus.
 */
using Renronia.Data;
using System;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;

namespace Alravik.VisualCasino.BL
{
    public class PersonCsvImportRecord
    {
        public Guid PersonGUID { get; set; }
        public PersonType PersonType { get; set; }
        public PersonGender? Gender { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string EyeColor { get; set; }
        public string HairColor { get; set; }
        public int? Height { get; set; }
        public int? Weight { get; set; }
        public string Race { get; set; }
        public string Build { get; set; }
        public string AddressStreet { get; set; }
        public string AddressCity { get; set; }
        public string AddressStateProvince { get; set; }
        public string AddressZipCode { get; set; }
        public string AddressCountry { get; set; }
        public string PhoneNumber { get; set; }
        public string LicenseNumber { get; set; }
        public string LicenseStateProvince { get; set; }
        public string LicenseCountry { get; set; }
        public string SSN { get; set; }
        public string Email { get; set; }
        public string Category { get; set; }
        public string AccountNumber { get; set; }
        public string EmployeeNumber { get; set; }
        /// <summary>
        /// A Suspect must leave this null, or validation fails.
        /// </summary>
        public Guid? PositionGuid { get; set; }
        public bool IsActive { get; set; }
        public bool IsTempBanned { get; set; }
        /// <summary>
        /// The validator does not compare this date with IsTempBanned, so a date can be present
        /// with the flag false.
        /// </summary>
        public DateTime? TempBannedDate { get; set; }
        public bool IsPermanentlyBanned { get; set; }
        public bool IsSelfExcluded { get; set; }
        /// <summary>
        /// Must agree with IsTempBanned and IsPermanentlyBanned. With neither flag set, only
        /// NotBanned or Unknown passes.
        /// </summary>
        public BanStatus BanStatus { get; set; }
        public DateTime? DOB { get; set; }
        public string PhysicalComments { get; set; }
        public string Alias { get; set; }
        public string Photos { get; set; }
        public string Keywords { get; set; }
        public string Groups { get; set; }
        public string CreatedByCustomerCode { get; set; }
        /// <summary>
        /// Non-nullable, so a missing value reads as 0 rather than null.
        /// </summary>
        public int CreatedByCustomerId { get; set; }
        public int PersonId { get; set; }
    }
}
