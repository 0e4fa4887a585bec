/*
 * Loads person rows from the import source and creates matching person records here. Two static
 * queries return the same column layout: one merges generic participants with employees, and the
 * other reads subject profiles together with alias XML and ban summaries. SetProperties copies one
 * row into the properties. SavePerson then builds a Person only when none exists under the row's
 * GUID; it resolves division, department and position names to GUIDs, can attach a clearance
 * group, and converts aliases and bans before saving on the caller's transaction.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;

using GalnoBex.Data;
using GalnoBex.Drawing;
using UserManagement;
using System.Xml;

namespace Alravik.VisualCasino.BL.ImportExport
{
    /// <summary>
    /// One imported person row. PersonType, which the shown queries set to 'External Employee',
    /// 'Employee' or 'Suspect', selects the person type in SavePerson.
    /// </summary>
    class ITrackPerson :
        ILoaderGuid,
        ISelectQuery
    {        
        private Guid PersonGuid { get; set; }
        public string PersonType { get; set; }
        public int EmployeeID { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public DateTime DayOfBirth { get; set; }
        public string EyeColour { get; set; }
        public string HairColour { get; set; }
        public decimal Weight { get; set; }
        public int Height { get; set; }
        public string Race { get; set; }
        public string Gender { get; set; }
        public string Notes { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        public string ZipCode { get; set; }
        public string Phone { get; set; }
        public string OtherPhone { get; set; }
        public string BusinessPhone { get; set; }
        public string BusinessFaxNumber { get; set; }
        public string WebAddress { get; set; }

        public string CompanyName { get; set; }
        
        
        public string Division { get; set; }
        public string Department { get; set; }
        public string JobPosition { get; set; }
        
        public string DriversLicenseNum { get; set; }
        public string PassportNumber { get; set; }
        public string GamingCardNumber { get; set; }
        public DateTime GamingCardExpiryDate{ get; set; }
        public string EMail { get; set; }

        

        public string SINNumber { get; set; }
        public string ContactCategory { get; set; }

        /// <summary>
        /// Used as the clearance group GUID when SavePerson is asked to use clearance groups.
        /// </summary>
        public Guid OwnerDepartmentGUID { get; set; }

        /// <summary>
        /// Alias list as XML text; only the subject query supplies it.
        /// </summary>
        public string Aliases { get; set; }
        /// <summary>
        /// Latest end date across the subject's bans; DateTime.MinValue means no temporary ban.
        /// </summary>
        public DateTime BanEndDate { get; set; }
        /// <summary>
        /// Greater than zero when any of the subject's bans is permanent.
        /// </summary>
        public int IsPermanentBan { get; set; }

        /// <summary>
        /// The UNION ALL takes its column names from the first SELECT, so the employee half's
        /// EmployeeGuid and PersonID arrive as PersonGUID and EmployeeID. Generic participants get
        /// empty division, department and card number fields, with the current server time as the
        /// card expiry.
        /// </summary>
        public static string GetPropertiesSelectFrom()
        {
            // Employee IDs 'n/a', 'NG' and 'Unknown' become NULL before the integer cast, so
            // '1042' becomes 1042 while 'n/a' becomes NULL. Any other non-numeric ID makes the
            // cast fail on the server.
            return "SELECT * FROM \r\n" +
                    "(SELECT 'External Employee' as PersonType, GenericParticipantGUID as PersonGUID, GenericParticipantID  as EmployeeID, \r\n" +
                    "FirstName, MiddleName, LastName,  DayOfBirth,\r\n" +
                    "EyeColour, HairColour, Weight, Height, race, Gender,\r\n" +
                    "Notes, Address, City, State, Country, Zipcode, Phone, OtherPhone, BusinessPhone,\tBusinessFaxNumber,  WebAddress,\r\n" +
                    "companyName, '' as Division, '' as Department, Jobtitle as JobPosition, DriversLicenseNum, PassportNumber, '' as GamingCardNumber, getDate() as GamingCardExpiryDate, \r\n" +
                    "EMail, SINNumber, ContactCategory, \r\n" +
                    "OwnerDepartmentGUID\r\n" +
                    "FROM GenericParticipant\r\n" +
                    "\r\n" +
                    "UNION ALL\r\n" +
                    "\r\n" +
                    "SELECT 'Employee' as PersonType, EmployeeGuid, CAST(NULLIF(NULLIF(NULLIF(EmployeeID, 'n/a'), 'NG'), 'Unknown') as integer) as PersonID, FirstName, MiddleName, LastName, DateOfBirth, \r\n" +
                    "EyeColour, HairColour, Weight, Height, '' AS Race, Gender, \r\n" +
                    "'' as Notes, StreetAddress, City, State, Country, ZipCode, PhoneNumber, CellPhoneNumber, BusinessPhoneNumber, BusinessFaxNumber, WebAddress,\r\n" +
                    "'' AS CompanyName, Division, Department, JobPosition, DriversLicenseNum, PassportNumber, GamingCardNumber, GamingCardExpiryDate, \r\n" +
                    "Email, '' AS SINNumber, '' AS ContactCategory,\r\n" +
                    "OwnerDepartmentGUID\r\n" +
                    "FROM Employee)\r\n" +
                    "AS Persons\r\n"+
                    "ORDER BY Persons.EmployeeID\r\n";
        }

        /// <summary>
        /// Subject query. Every subject gets EmployeeID 0, so SavePerson gives it no employee
        /// number. The two correlated subqueries summarise SubjectBan per subject and yield NULL
        /// for a subject with no bans; IsPermanent is cast to int because SQL Server's MAX does not
        /// accept bit.
        /// </summary>
        public static string GetPropertiesSelectFromSubjects()
        {

            return "SELECT 'Suspect' as PersonType,\r\n" +
                            "SubjectGuid as PersonGuid,\r\n" +
                            "0 as EmployeeID,\r\n" +
                            "FirstName, MiddleName, LastName,\r\n" +
                            "DateOfBirth as DayOfBirth,\r\n" +
                            "EyeColour, HairColour, Weight, Height, race, Gender, \r\n" +
                            "Traits as Notes, Address, City, State, Country, PostalCode as ZipCode, HomePhone as Phone, OtherPhone, WorkPhone as BusinessPhone,\tBusinessFaxNumber,  WebAddress,\r\n" +
                            "companyName, '' as Division, '' as Department, '' as JobPosition, DriversLicenseNum, PassportNumber, '' as GamingCardNumber, getDate() as GamingCardExpiryDate, \r\n" +
                            "EMail, SINNumber, Category as ContactCategory, \r\n" +
                            "OwnerDepartmentGUID , \r\n" +
                            "Aliases,\r\n" + 
                            "(SELECT MAX(EndDate) FROM SubjectBan WHERE SubjectBan.SubjectGUID = SubjectProfile.SubjectGUID) AS BanEndDate,\r\n" +
                            "(SELECT MAX(CAST(IsPermanent as int)) FROM SubjectBan WHERE SubjectBan.SubjectGUID = SubjectProfile.SubjectGUID) AS IsPermanentBan\r\n" +
                        "FROM SubjectProfile\r\n" +
                        "ORDER BY SubjectProfile.SubjectGuid\r\n";
        }

        #region ILoaderGuid Members

        /// <summary>
        /// The row's person GUID doubles as the loader key, in line with RecordFieldName.
        /// </summary>
        public Guid RecordGuid
        {
            get
            {
                return PersonGuid;
            }
            set
            {
                PersonGuid = value;
            }
        }

        public string RecordFieldName
        {
            get
            {
                return "PersonGuid";
            }
        }


        #endregion

        #region ILoader Members

        public void SetProperties(DbDataReader reader)
        {                       
            PersonGuid = ReaderUtils.ReadGuid(reader,"PersonGuid");
            PersonType = ReaderUtils.ReadString(reader,"PersonType");
            EmployeeID = ReaderUtils.ReadInt(reader, "EmployeeID");
            FirstName = ReaderUtils.ReadString(reader, "FirstName");
            MiddleName = ReaderUtils.ReadString(reader, "MiddleName");
            LastName = ReaderUtils.ReadString(reader, "LastName");
            DayOfBirth = ReaderUtils.ReadDateTime(reader, "DayOfBirth");
            EyeColour = ReaderUtils.ReadString(reader, "EyeColour");
            HairColour = ReaderUtils.ReadString(reader, "HairColour");
            Weight = ReaderUtils.ReadDecimal(reader, "Weight");
            Height = ReaderUtils.ReadInt(reader, "Height");
            Race = ReaderUtils.ReadString(reader, "Race");
            Gender = ReaderUtils.ReadString(reader, "Gender");
            Notes = ReaderUtils.ReadString(reader, "Notes");
            Address = ReaderUtils.ReadString(reader, "Address");
            City = ReaderUtils.ReadString(reader, "City");
            State = ReaderUtils.ReadString(reader, "State");
            Country = ReaderUtils.ReadString(reader, "Country");

            ZipCode = ReaderUtils.ReadString(reader, "ZipCode");

            Phone = ReaderUtils.ReadString(reader, "Phone");
            OtherPhone = ReaderUtils.ReadString(reader, "OtherPhone");
            BusinessPhone = ReaderUtils.ReadString(reader, "BusinessPhone");
            BusinessFaxNumber = ReaderUtils.ReadString(reader, "BusinessFaxNumber");
            WebAddress = ReaderUtils.ReadString(reader, "WebAddress");

            CompanyName = ReaderUtils.ReadString(reader, "CompanyName");


            Division = ReaderUtils.ReadString(reader, "Division");
            Department = ReaderUtils.ReadString(reader, "Department");
            JobPosition = ReaderUtils.ReadString(reader, "JobPosition");
            DriversLicenseNum = ReaderUtils.ReadString(reader, "DriversLicenseNum");
            PassportNumber = ReaderUtils.ReadString(reader, "PassportNumber");
            GamingCardNumber = ReaderUtils.ReadString(reader, "GamingCardNumber");
            GamingCardExpiryDate = ReaderUtils.ReadDateTime(reader, "GamingCardExpiryDate");
            EMail = ReaderUtils.ReadString(reader, "EMail");


            SINNumber = ReaderUtils.ReadString(reader, "SINNumber");
            ContactCategory = ReaderUtils.ReadString(reader, "ContactCategory");
            OwnerDepartmentGUID = ReaderUtils.ReadGuid(reader, "OwnerDepartmentGUID");

            // The general query has no Aliases, BanEndDate or IsPermanentBan columns. If any of
            // these reads throws, all three are reset to defaults, including a value that was
            // already read.
            try
            {
                Aliases = ReaderUtils.ReadString(reader, "Aliases");
                BanEndDate = ReaderUtils.ReadDateTime(reader, "BanEndDate");
                IsPermanentBan = ReaderUtils.ReadInt(reader, "IsPermanentBan");
            }
            catch
            {
                Aliases = "";
                BanEndDate = DateTime.MinValue;
                IsPermanentBan = 0;
            }
        }

        /// <summary>
        /// Creates a person only when none exists under RecordGuid; an existing person is left
        /// unchanged. useClearanceGroup decides whether the new person is public or tied to the
        /// owner department's group.
        /// </summary>
        public void SavePerson(DbConnection connection, DbTransaction trans, bool useClearanceGroup)
        {
            Person person = new Person();
            if (!person.Fetch(connection, trans, RecordGuid, Person.GetPropertiesSelectFrom(null)))
            {
                person.RecordID = PersonGuid;
                // Employee is the default, so 'External Employee' and any unmatched type stay
                // Employee; only 'Suspect' and 'Patron' change it.
                person.Type = Alravik.VisualCasino.BL.PersonType.Employee;
                if (PersonType == "Suspect")
                    person.Type = Alravik.VisualCasino.BL.PersonType.Suspect;
                else if (PersonType == "Patron")
                    person.Type = Alravik.VisualCasino.BL.PersonType.Patron;

                // Zero, which includes every subject row, leaves the employee number empty.
                if (EmployeeID == 0)
                    person.EmployeeNumber = "";
                else
                    person.EmployeeNumber = EmployeeID.ToString();
                person.FirstName = FirstName;
                person.MiddleName = MiddleName;
                person.LastName = LastName;
                person.DOB = DayOfBirth;
                person.EyeColor = EyeColour;
                person.HairColor = HairColour;
                // Math.Round uses banker's rounding here, so 72.5 becomes 72 and 73.5 becomes 74.
                person.Weight = (int)Math.Round(Weight); 
                person.Height = Height;
                person.Race = Race;
                // A null Gender falls to the default case and becomes Unknown, as does any
                // spelling other than 'Male' or 'Female'; only an empty string gives None.
                switch (Gender)
                {
                    case "":
                        person.Gender = PersonGender.None;
                        break;
                    case "Male":
                        person.Gender = PersonGender.Male;
                        break;
                    case "Female":
                        person.Gender = PersonGender.Female;
                        break;
                    default:
                        person.Gender = PersonGender.Unknown;
                        break;
                }
                person.IsActive = true;

                person.PhysicalComments = Notes;
                person.Street = Address;
                person.City = City;
                person.StateProvince = State;
                person.Country = Country;
                person.ZipPostalCode = ZipCode;
                

                person.Phone = Phone;
                // Fields that have no place on Person are appended to the physical comments as
                // labelled lines after the notes. The card expiry is formatted for display.
                person.PhysicalComments = person.PhysicalComments + "\r\nOther Phone: " + OtherPhone + "\r\nBusiness Phone: " + BusinessPhone + "\r\nBusiness Fax: " + BusinessFaxNumber + "\r\nWeb Address: " + WebAddress + "\r\nPassport Number: " + PassportNumber + "\r\nGaming Card Number: " + GamingCardNumber + "\r\nGaming Card Expiration: " + VisualCasinoToolkit.DateFormatterDisplay(GamingCardExpiryDate) + "\r\n";
                person.Email = EMail;
                person.DivisionGuid = Guid.Empty;
                person.DepartmentGuid = Guid.Empty;
                person.PositionGuid = Guid.Empty;

                // Generic participants have no division, so their company name stands in for it;
                // any name that is still empty becomes 'N/A' so each lookup has a name to use.
                if (string.IsNullOrEmpty(Division))
                    person.DivisionName = CompanyName;
                else
                    person.DivisionName = Division;

                person.DepartmentName =Department;
                person.PositionName=JobPosition;

                if (string.IsNullOrEmpty(person.DivisionName)) person.DivisionName = "N/A";
                if (string.IsNullOrEmpty(person.DepartmentName)) person.DepartmentName = "N/A";
                if (string.IsNullOrEmpty(person.PositionName)) person.PositionName = "N/A";

                // The lookups must run in this order because each level is found under the GUID of
                // the level above: the department under the division, and the position under the
                // department.
                person.DivisionGuid = Alravik.VisualCasino.BL.Division.GetDivisionGuidByName(connection, trans, person.DivisionName, true);
                person.DepartmentGuid = Alravik.VisualCasino.BL.Department.GetDepartmentGuidByName(connection, trans, person.DivisionGuid, person.DepartmentName, true);
                person.PositionGuid = Position.GetPositionGuidByName(connection, trans, person.DepartmentGuid, person.PositionName, true);
                person.LicenseNumber = DriversLicenseNum;
                person.SSN = SINNumber;
                person.Category = ContactCategory;
                person.IsPublicClearance = true;
                // With clearance groups, the person stops being public and gets one group entry
                // for OwnerDepartmentGUID. If the group cannot be fetched, the entry is still
                // added, without a name.
                if (useClearanceGroup)
                {
                    PersonClearanceGroup cg = new PersonClearanceGroup();
                    cg.ClearanceGroupGUID = OwnerDepartmentGUID;
                    cg.PersonGUID = PersonGuid;
                    person.IsPublicClearance = false;
                    UserManagement.Group g = new UserManagement.Group();
                    if (g.Fetch(connection, trans, OwnerDepartmentGUID, UserManagement.Group.GetSelectFrom()))
                    {
                        cg.ClearanceGroupName = g.GroupName;                        
                    }
                    cg.InDatabase = false;
                    cg.SetModifiedFlag();
                    person.ClearanceGroups.Add(cg);
                }

                // Each element node anywhere in the XML contributes its value attribute as an
                // alias first name, so two element nodes with values 'A' and 'B' give two aliases.
                // A parse error, or an element without that attribute, ends the loop silently and
                // keeps the aliases added before it.
                if (!string.IsNullOrEmpty(Aliases))
                {
                    //import aliases
                    try
                    {
                        XmlDocument xd = new XmlDocument();
                        xd.LoadXml(Aliases);
                        foreach (XmlNode xmlNode in xd.SelectNodes("//element"))
                        {
                            string name = xmlNode.Attributes["value"].InnerText;

                            var alias = new Alias();
                            alias.InDatabase = false;
                            alias.FirstName = name;
                            alias.MiddleName = "";
                            alias.LastName = "";
                            alias.SetModifiedFlag();

                            person.Aliases.Add(alias);
                        }
                    }
                    catch
                    {
                    }
                }

                // The permanent ban is checked last and overrides a temporary one. A subject with
                // both an end date and a permanent ban ends up permanently banned with
                // IsTempBanned false, while TempBannedDate keeps the end date.
                if (BanEndDate > DateTime.MinValue)
                {
                    person.IsTempBanned = true;
                    person.TempBannedDate = BanEndDate;
                    person.IsPermanentlyBanned = false;
                }

                if (IsPermanentBan > 0)
                {
                    person.IsPermanentlyBanned = true;
                    person.IsTempBanned = false;
                }

                person.InDatabase = false;
                person.SetModifiedFlag();
                person.Save(connection, trans, true);                
            }            
        }

        #endregion

        #region ISelectQuery Members

        /// <summary>
        /// Only the general query is exposed here; the subject query is reached through its static
        /// method.
        /// </summary>
        public string SelectQuery
        {
            get { return GetPropertiesSelectFrom(); }
        }

        #endregion
    }
}
