/*
 * Person holds one person record (patron, employee, suspect and other types) together with its
 * child lists: aliases, dates of birth, keywords, groups, clearance groups, template images and
 * one ID record. A record loads through SetPropertiesWithReader from the query that
 * GetPropertiesSelectFrom builds, and FetchChildren then fills the child lists. Saving runs
 * through the DbObject hooks: BeforeSave assigns a PersonId, updates facial-recognition data and
 * stamps the server time, AddFieldValues supplies the columns, and SaveChildren writes the
 * children and tags. CommitChildren then drops children marked deleted. The record can also be
 * written to and read from MHT (multipart MIME) text or XML, imported from external Suspect7 data,
 * or rendered as HTML. The static LocalCustomerCode, LocalCustomerId, hasVC7Fields, the
 * facial-recognition manager and the cached look-up lists are shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Data.Common;
using Renronia.Data;
using GalnoBex.Utils;
using GalnoBex.Forms;
using GalnoBex.Data;
using Alravik.VisualCasino.SourceFoundationSDK8_4;
using GalnoBex.Debugging;
using XmlUtils = Renronia.XmlUtils;

namespace Alravik.VisualCasino.BL
{
    #region Person
    /// <summary>
    /// Person implements IDisposable because it owns TemplateImage objects and an IdRecordData that
    /// must be disposed. Through ITagable it supplies the Entity, DisplayDescription, tags and
    /// dates that SaveChildren passes to TagSaver, and through ISelectQuery it exposes the base
    /// SELECT through SelectQuery.
    /// </summary>
    public class Person : DbObject, IDisposable, ITagable, ISelectQuery
    {
        /// <summary>
        /// These are the static customer code and id of the local database. Each new Person copies
        /// them into createdByCustomerCode and createdByCustomerId when it is constructed, so they
        /// must be set before instances are created. ForceNewPersonId and Clear read them again at
        /// the moment they run.
        /// </summary>
        public static string LocalCustomerCode = "";
        public static int LocalCustomerId = 0;
        /// <summary>
        /// Clear cancels this source when a TemplateImageThread is recorded. The source is created
        /// once for each instance and is never replaced in this class.
        /// </summary>
        public System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// When true, BeforeSave skips facialRecognitionPersonManager.UpdateData. The MHT import
        /// sets it after copying recognition data that is already compatible, and CommitChildren
        /// sets it back to false after each save, so it only affects one save.
        /// </summary>
        public bool suppressFacialRecognition = false;
        /// <summary>
        /// Dispose and the finalizer set this flag. Once it is true, DoTemplateImageChanged
        /// disposes the newly assigned template image instead of raising TemplateImageChanged.
        /// </summary>
        public bool killThreads = false;
        /// <summary>
        /// This manager is static, so one instance serves every Person. When it is null, BeforeSave
        /// makes no facial-recognition update at all.
        /// </summary>
        private static FacialRecognitionPersonManager facialRecognitionPersonManager;
        private object tag;
        private PersonType type;
        private PersonGender gender;
        /// <summary>
        /// These fields are initialised from the static local values when the object is built.
        /// SetPropertiesWithReader, the XML import and ForceNewPersonId overwrite them later.
        /// </summary>
        private string createdByCustomerCode = LocalCustomerCode;
        private int createdByCustomerId = LocalCustomerId;
        private int personId = 0;
        private string firstName;
        private string middleName;
        private string lastName;
        private string eyeColor;
        private string hairColor;
        private int weight = 0;
        private int height = 0;
        private string build;
        private string race;
        private string physicalComments;
        private string street;
        private string city;
        private string stateProvince;
        private string zipPostalCode;
        private string country;
        private string phone;
        private string email;
        private string licenseNumber;
        private string licenseStateProvince;
        private string licenseCountry;
        private string ssn;
        private string category;
        private string accountNumber;
        private string employeeNumber;
        private Guid positionGuid;
        private bool isActive = false;
        private float score = 0F;
        private string aliasSummary;
        private string dateOfBirthSummary;
        private string groupSummary;
        private string keywordSummary;
        private DateTime lastModifiedDate;
        /// <summary>
        /// When true, BeforeSave replaces LastModifiedDate with the database server time.
        /// SetPropertiesFromXml clears it when the XML carries a last-update date, so that the
        /// imported date survives the save.
        /// </summary>
        private bool resetLastModifiedDate = true;
        /// <summary>
        /// This holds the CID flag as it was last loaded or written. BeforeSave compares it with
        /// isCid and forces a new PersonId when they differ, because CID and local records take ids
        /// from separate ranges.
        /// </summary>
        private bool originalIsCid = false;
        private bool isCid = false;
        private bool isCidOnHold = false;
        private bool isTempBanned = false;
        private DateTime tempBannedDate;
        private bool isPermanentlyBanned = false;
        private bool isSelfExcluded = false;
        private BanStatus banStatus = BanStatus.NotBanned;
        private DateTime dob;
        /// <summary>
        /// This chooses how ToXml writes the main date of birth. True writes an ActualDOB element.
        /// False folds dob and the alias dates of birth into plain DOB elements.
        /// </summary>
        private bool useNewDOB = true;
        private bool isPublicClearance = true;
        private Guid dispatchEmployeeGuid = Guid.Empty;
        private List<Alias> aliases = new List<Alias>();
        private List<DateOfBirth> birthDates = new List<DateOfBirth>();
        private List<PersonKeyword> keywords = new List<PersonKeyword>();
        private List<PersonGroup> groups = new List<PersonGroup>();
        private List<PersonClearanceGroup> clearanceGroups = new List<PersonClearanceGroup>();
        /// <summary>
        /// The list is created on the first read of TemplateImageList and stays null until then.
        /// SaveChildren, DeleteChildren, CommitChildren, Clear and Dispose check for null before
        /// using it.
        /// </summary>
        private List<TemplateImage> templateImageList;
        /// <summary>
        /// This holds the free text given for weight or height. Its setter also fills the numeric
        /// value, but only while that value is still zero or less.
        /// </summary>
        private string weightString = "";
        private string heightString = "";
        /// <summary>
        /// Together with suppressFacialRecognition, this must be true for BeforeSave to push
        /// facial-recognition data.
        /// </summary>
        public bool UpdateFRData = true;
        private IdRecordData idRecordData;
        private Guid divisionGuid;
        private string divisionCode;
        private string divisionName;
        private Guid departmentGuid;
        private string departmentCode;
        private string departmentName;
        private string positionCode;
        private string positionName;
        /// <summary>
        /// The field is static, so one reader row without the Suspect7 columns turns it off for
        /// every instance until a later read succeeds. While it is false, AddFieldValues, ToXml and
        /// SetPropertiesFromXml skip Suspect7Id and Suspect7Source.
        /// </summary>
        public static bool hasVC7Fields = true;
        public string Suspect7Id { get; set; }
        public string Suspect7Source { get; set; }
        /// <summary>
        /// These are match scores copied from the imported Suspect7 record. PersonIdDisplay appends
        /// each one that is above zero.
        /// </summary>
        public double Suspect7MappedScore { get; set; }
        public double Suspect7TextScore { get; set; }
        /// <summary>
        /// This constant is also the XML element name for the CID flag: ToXml writes it and
        /// SetPropertiesFromXml reads "//CID". Changing it therefore changes the XML format.
        /// </summary>
        public const string CIDCustomerCode = "CID";
        /// <summary>
        /// This is the database id stamped on CID records. ForceNewPersonId also uses it as the
        /// lowest PersonId of the CID range, which ends at 14999.
        /// </summary>
        public const int CIDCustomerId = 1;
        /// <summary>
        /// UpdateAliasSummary truncates the alias summary to this length, and AddFieldValues passes
        /// it as the field limit. GetAssociates also passes it as the TOP row count of its query.
        /// </summary>
        public const int FLEN_AliasSummary = 100;
        /// <summary>
        /// UpdateDateOfBirthSummary cuts the date-of-birth summary to this many characters. A date
        /// cut in half by that limit is shown as ", ..." by DateOfBirthSummaryDisplay.
        /// </summary>
        public const int FLEN_DateOfBirthSummary = 50;
        /// <summary>
        /// This is the single image shown for the person, separate from TemplateImageList. The
        /// TemplateImage property sets it and raises TemplateImageChanged.
        /// </summary>
        private TemplateImage templateImage { get; set; }

        public static FacialRecognitionPersonManager FacialRecognitionPersonManager
        {
            get { return facialRecognitionPersonManager; }
            set { facialRecognitionPersonManager = value; }
        }

        public Object Tag
        {
            get { return this.tag; }
            set { this.tag = value; }
        }

        public PersonType Type
        {
            get { return type; }
            set { type = value; }
        }

        public string TypeToString
        {
            get { return this.type.ToString(); }
        }

        public PersonGender Gender
        {
            get { return gender; }
            set { gender = value; }
        }

        public string GenderToString
        {
            get { return this.gender.ToString(); }
        }

        public string CreatedByCustomerCode
        {
            get { return createdByCustomerCode; }
            set { createdByCustomerCode = value; }
        }

        public int CreatedByCustomerId
        {
            get { return createdByCustomerId; }
            set { createdByCustomerId = value; }
        }

        public int PersonId
        {
            get { return personId; }
            set { personId = value; }
        }

        /// <summary>
        /// The result joins the PersonId, the Suspect7 source display name (or " Local" when there
        /// is no source) and each score above zero. For example, PersonId 42 with no source and a
        /// mapped score of 0.8567 gives "42 -  Local (0.86)". PersonId 0 with no source gives "
        /// Local".
        /// </summary>
        public string PersonIdDisplay
        {
            get
            {
                string result = "";
                string divider = "";
                if (PersonId > 0)
                {
                    result += PersonId.ToString();
                    divider = " - ";
                }
                if (!string.IsNullOrEmpty(Suspect7Source))
                {
                    result += divider + Alravik.VisualCasino.SinClient7.BL.Source.GetDisplay(Suspect7Source);
                }
                else
                {
                    result += divider + " Local";
                }
                if (this.Suspect7MappedScore > 0)
                {
                    result += " (" + this.Suspect7MappedScore.ToString("0.00") + ")";
                }
                if (this.Suspect7TextScore > 0)
                {
                    result += " (" + this.Suspect7TextScore.ToString("0.00") + ")";
                }
                return result;
            }
        }

        public string FirstName
        {
            get
            {
                // A null name reads as an empty string, so FullName and the HTML output never
                // concatenate null.
                if (firstName == null)
                {
                    return "";
                }
                else
                {
                    return firstName;
                }
            }
            set { firstName = value; }
        }

        public string MiddleName
        {
            get
            {
                if (middleName == null)
                {
                    return "";
                }
                else
                {
                    return middleName;
                }
            }
            set { middleName = value; }
        }

        public string LastName
        {
            get
            {
                if (lastName == null)
                {
                    return "";
                }
                else
                {
                    return this.lastName;
                }

            }
            set { lastName = value; }
        }

        /// <summary>
        /// The name is built as "Last, First Middle". For example "Smith, John A"; with no middle
        /// name the result ends with a space after the first name.
        /// </summary>
        public string FullName
        {
            get
            {
                return this.LastName + ", " + this.FirstName + " " + this.MiddleName;
            }
        }

        public string EyeColor
        {
            get { return eyeColor; }
            set { eyeColor = value; }
        }

        public string HairColor
        {
            get { return hairColor; }
            set { hairColor = value; }
        }

        public int Weight
        {
            get { return weight; }
            set { weight = value; }
        }

        public int Height
        {
            get { return height; }
            set { height = value; }
        }
        /// <summary>
        /// The text is kept as given, and Weight is derived from it only when Weight is still zero
        /// or less. A weight that is already loaded therefore wins over the text.
        /// </summary>
        public string WeightString
        {
            get { return weightString; }
            set
            {
                weightString = value;
                if (this.Weight <= 0)
                {
                    this.Weight = GetStringToWeightPounds(weightString);
                }
            }
        }
        /// <summary>
        /// This works the same way as WeightString: HeightString fills Height only while Height is
        /// zero or less, so a stored height is never overwritten by text.
        /// </summary>
        public string HeightString
        {
            get { return heightString; }
            set
            {
                heightString = value;
                if (this.Height <= 0)
                {
                    this.Height = GetStringToHeightInches(heightString);
                }
            }
        }

        /// <summary>
        /// The free-text height is preferred. The numeric height is formatted only when no text was
        /// given.
        /// </summary>
        public string HeightToString
        {
            get
            {
                return GetHeightToString(height, HeightString);
            }
        }

        public static string GetHeightToString(int HeightInches)
        {
            return GetHeightToString(HeightInches, "");
        }
        /// <summary>
        /// Non-empty text is returned unchanged. Otherwise zero or less gives an empty string, and
        /// a positive value is split into feet and inches; for example 70 gives "5 ft. 10 in.".
        /// </summary>
        public static string GetHeightToString(int HeightInches, string HeightString)
        {
            if (!string.IsNullOrEmpty(HeightString))
            {
                return HeightString;
            }
            else
            {
                if (HeightInches <= 0)
                {
                    return "";
                }
                else
                {
                    return (HeightInches / 12).ToString() + " ft. " +
                        (HeightInches % 12).ToString() + " in.";
                }
            }
        }

        /// <summary>
        /// This parses free-text height into whole inches and returns 0 for empty or unparseable
        /// input. The path is chosen by markers: with no unit markers the number is read as feet or
        /// inches; otherwise a feet marker wins, then centimetres, then inches.
        /// </summary>
        public static int GetStringToHeightInches(string HeightString)
        {
            if (string.IsNullOrEmpty(HeightString))
            {
                return 0;
            }
            int result = 0;
            bool bHaveFeet = StringHelper.ContainsAny(HeightString, new string[] { "ft.", "ft", "'", "feet", "f" });
            bool bHaveInches = StringHelper.ContainsAny(HeightString, new string[] { "in.", "in", "\"", "inch", "inches", "i" });
            bool bHaveCM = StringHelper.ContainsAny(HeightString, new string[] { "cm", "centimeter" });

            // This is the path for text without unit markers. It splits the original text on
            // spaces. For "5 10", the first token 5 is below 10 so it counts as feet (60), and the
            // second adds 10 inches, giving 70.
            if (!bHaveFeet && !bHaveInches && !bHaveCM)
            {
                int total = 0;
                StringHelper.RemoveNonNumeric(HeightString);
                try
                {
                    string[] tokens = HeightString.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length > 0)
                    {
                        try
                        {
                            double dFeet = double.Parse(tokens[0]);
                            // A first number of 10 or more is taken as inches and anything smaller
                            // as feet. So "72" gives 72, while "5.5" gives 5.5 × 12 = 66.
                            // Convert.ToInt32 rounds to the nearest whole number.
                            if (dFeet >= 10)
                            {
                                total += Convert.ToInt32(dFeet);
                            }
                            else
                            {
                                total += Convert.ToInt32(dFeet * 12);
                            }
                        }
                        catch
                        {
                            // If the first token fails to parse, the total resets to 0, but a
                            // second token can still add its inches.
                            total = 0;
                        }
                        if (tokens.Length > 1)
                        {
                            try
                            {
                                double dInches = double.Parse(tokens[1]);
                                total += Convert.ToInt32(dInches);
                            }
                            catch
                            {
                            }
                        }
                    }
                    return total;
                }
                catch
                {
                    return 0;
                }
            }
            // This is the feet path. The text is split on the feet markers, so "5'10\"" becomes
            // "5" and "10\"". Each part goes through StringHelper.RemoveNonNumeric before parsing;
            // if that leaves 5 and 10, the result is 60 + 10 = 70.
            if (bHaveFeet)
            {
                string[] feetTokens = HeightString.Split(new string[] { "ft.", "ft", "'", "feet", "f" }, StringSplitOptions.RemoveEmptyEntries);
                if (feetTokens.Length == 0)
                {
                    return 0;
                }
                if (feetTokens.Length >= 1)
                {                   
                    int total = 0;
                    string tempStr = StringHelper.RemoveNonNumeric(feetTokens[0]);
                    try
                    {
                        double dFeet = double.Parse(tempStr);
                        total += Convert.ToInt32(dFeet * 12);
                    }
                    catch
                    {
                        return 0;
                    }
                    // The part after the feet marker is optional. If it fails to parse, the feet
                    // alone are returned.
                    if (feetTokens.Length > 1)
                    {
                        tempStr = StringHelper.RemoveNonNumeric(feetTokens[1]);
                        try
                        {
                            double dInches = double.Parse(tempStr);
                            total += Convert.ToInt32(dInches);
                        }
                        catch
                        {
                            return total;
                        }
                    }
                    return total;
                }
            }
            else if (bHaveCM)
            {
                // The centimetre value is divided by 2.54 to give inches. If RemoveNonNumeric
                // leaves "180", the result is 180 / 2.54 = 70.87, which rounds to 71.
                string strCm = StringHelper.RemoveNonNumeric(HeightString);
                try
                {
                    return Convert.ToInt32(double.Parse(strCm) / 2.54);
                }
                catch
                {
                    return 0;
                }
            }
            else if (bHaveInches)
            {
                // Text carrying only inch markers is read as a plain count of inches.
                string strInches = StringHelper.RemoveNonNumeric(HeightString);
                try
                {
                    return Convert.ToInt32(double.Parse(strInches));
                }
                catch
                {
                    return 0;
                }
            }
            return result;
        }

        public string WeightToString
        {
            get
            {
                return GetWeightToString(weight);
            }
        }

        public static string GetWeightToString(int WeightPounds)
        {
            return GetWeightToString(WeightPounds, "");
        }
        /// <summary>
        /// Text is returned unchanged when it is present. Otherwise zero or less gives an empty
        /// string, and 180 gives "180 lbs.".
        /// </summary>
        public static string GetWeightToString(int WeightPounds, string WeightString)
        {
            if (!string.IsNullOrEmpty(WeightString))
            {
                return WeightString;
            }
            else
            {
                if (WeightPounds <= 0)
                {
                    return "";
                }
                else
                {
                    return WeightPounds.ToString() + " lbs.";
                }
            }
        }

        /// <summary>
        /// This parses free-text weight into whole pounds and returns 0 for empty or unparseable
        /// text. Text that StringHelper.ContainsAny finds a kilogram marker in is converted from
        /// kilograms; any other text is read as a plain number.
        /// </summary>
        public static int GetStringToWeightPounds(string WeightString)
        {
            if (string.IsNullOrEmpty(WeightString))
            {
                return 0;
            }
            int result = 0;
            // bHaveKilos is set from the kilogram markers.
            bool bHaveKilos = StringHelper.ContainsAny(WeightString, new string[] { "kg", "kilo", "kilogram", "k", "kilograms" });
            // Text without kilogram markers takes the number as pounds, pound markers or not.
            if (!bHaveKilos)
            {
                string temp = StringHelper.RemoveNonNumeric(WeightString);
                try
                {
                    return Convert.ToInt32(double.Parse(temp));
                }
                catch
                {
                    return 0;
                }
            }
            else if (bHaveKilos)
            {
                string temp2 = StringHelper.RemoveNonNumeric(WeightString);
                try
                {
                    // Kilograms are converted with 2.20462 pounds per kilogram. For example 80
                    // gives 176.37, which Convert.ToInt32 rounds to 176.
                    return Convert.ToInt32(double.Parse(temp2) * 2.20462);
                }
                catch
                {
                    return 0;
                }
            }
            return result;
        }

        public string Build
        {
            get { return build; }
            set { build = value; }
        }

        public string Race
        {
            get { return race; }
            set { race = value; }
        }

        public string PhysicalComments
        {
            get { return physicalComments; }
            set { physicalComments = value; }
        }

        public string Street
        {
            get { return street; }
            set { street = value; }
        }

        public string City
        {
            get { return city; }
            set { city = value; }
        }

        public string StateProvince
        {
            get { return stateProvince; }
            set { stateProvince = value; }
        }

        public string ZipPostalCode
        {
            get { return zipPostalCode; }
            set { zipPostalCode = value; }
        }

        public string Country
        {
            get { return country; }
            set { country = value; }
        }

        public string Phone
        {
            get { return phone; }
            set { phone = value; }
        }

        public string Email
        {
            get { return email; }
            set { email = value; }
        }

        public string LicenseNumber
        {
            get { return licenseNumber; }
            set { licenseNumber = value; }
        }

        public string LicenseStateProvince
        {
            get { return licenseStateProvince; }
            set { licenseStateProvince = value; }
        }

        public string LicenseCountry
        {
            get { return licenseCountry; }
            set { licenseCountry = value; }
        }

        public string SSN
        {
            get { return ssn; }
            set { ssn = value; }
        }

        public string Category
        {
            get { return category; }
            set { category = value; }
        }

        public string AccountNumber
        {
            get { return accountNumber; }
            set { accountNumber = value; }
        }

        public string EmployeeNumber
        {
            get { return employeeNumber; }
            set { employeeNumber = value; }
        }

        public Guid PositionGuid
        {
            get { return positionGuid; }
            set { positionGuid = value; }
        }

        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }

        public string ScorePrefix { get; set; }

        public float Score
        {
            get { return score; }
            set { score = value; }
        }

        public Int32 SortScore { get; set; }

        public bool IsPublicClearance
        {
            get { return isPublicClearance; }
            set { isPublicClearance = value; }
        }

        /// <summary>
        /// The getter returns the thumbnail of the single TemplateImage. It returns null when there
        /// is no template image or when that image has no bitmap.
        /// </summary>
        public System.Drawing.Image Image
        {
            get
            {
                if (templateImage != null)
                {
                    if (templateImage.Bitmap == null)
                    {
                        return null;
                    }
                    else
                    {
                        return templateImage.Bitmap.ThumbnailImage;
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Unlike Image, this returns the full image reference rather than a thumbnail. It is null
        /// only when no TemplateImage is set.
        /// </summary>
        public Renronia.ImageRef ImageRef
        {
            get
            {
                if (this.templateImage != null)
                {
                    return this.templateImage.Bitmap;
                }
                else
                {
                    return null;
                }
            }
        }
        
        public string AliasSummary
        {
            get
            {
                return aliasSummary;
            }
            set
            {
                aliasSummary = value;
            }
        }

        public string DateOfBirthSummary
        {
            get
            {
                return dateOfBirthSummary;
            }
            set
            {
                dateOfBirthSummary = value;
            }
        }

        public string GroupSummary
        {
            get
            {
                return groupSummary;
            }
            set
            {
                groupSummary = value;
            }
        }

        public string KeywordSummary
        {
            get
            {
                return keywordSummary;
            }
            set
            {
                keywordSummary = value;
            }
        }

        public DateTime LastModifiedDate
        {
            get { return lastModifiedDate; }
            set { lastModifiedDate = value; }
        }

        public bool OriginalIsCid
        {
            get { return originalIsCid; }
            set { originalIsCid = value; }
        }

        public bool IsCid
        {
            get { return isCid; }
            set { isCid = value; }
        }

        public bool IsCidOnHold
        {
            get { return isCidOnHold; }
            set { isCidOnHold = value; }
        }

        public bool IsTempBanned
        {
            get { return isTempBanned; }
            set { isTempBanned = value; }
        }

        public DateTime TempBannedDate
        {
            get { return tempBannedDate; }
            set { tempBannedDate = value; }
        }

        public bool IsPermanentlyBanned
        {
            get { return isPermanentlyBanned; }
            set { isPermanentlyBanned = value; }
        }

        public BanStatus BanStatus
        {
            get { return banStatus; }
            set { banStatus = value; }
        }

        public DateTime DOB
        {
            get { return dob; }
            set { dob = value; }
        }

        public bool IsSelfExcluded
        {
            get { return isSelfExcluded; }
            set { isSelfExcluded = value; }
        }

        /// <summary>
        /// A permanent ban is checked before a temporary one, so a record with both flags reads as
        /// permanent. The self-excluded flag only changes the wording. "Unknown" appears only when
        /// neither ban flag is set and BanStatus is Unknown; otherwise the result is empty.
        /// </summary>
        public string BannedDescription
        {
            get
            {
                string bannedDescription = "";
                if (IsPermanentlyBanned)
                {
                    if (isSelfExcluded)
                    {
                        bannedDescription = "Permanently Self Excluded";
                    }
                    else
                    {
                        bannedDescription = "Permanently Banned";
                    }
                }
                else if (IsTempBanned)
                {
                    if (isSelfExcluded)
                    {
                        // The temporary forms append TempBannedDate in "MMM d, yyyy" format.
                        bannedDescription = "Self Excluded ending " + TempBannedDate.ToString("MMM d, yyyy");
                    }
                    else
                    {
                        bannedDescription = "Temp. Banned ending " + TempBannedDate.ToString("MMM d, yyyy");
                    }
                }
                else if (BanStatus == BanStatus.Unknown)
                {
                    bannedDescription = "Unknown";
                }
                return bannedDescription;
            }
        }

        /// <summary>
        /// This uses the same precedence as BannedDescription but compact text: "Perm." or the end
        /// date, with " (SE)" appended for self-exclusion, "unkn." for an unknown status, and empty
        /// otherwise.
        /// </summary>
        public string ShortBannedDescription
        {
            get
            {
                string bannedDescription = "";
                if (IsPermanentlyBanned)
                {
                    bannedDescription = "Perm.";
                    if (isSelfExcluded)
                    {
                        bannedDescription += " (SE)";
                    }
                }
                else if (IsTempBanned)
                {
                    bannedDescription = TempBannedDate.ToString("MMM d, yyyy");
                    if (isSelfExcluded)
                    {
                        bannedDescription += " (SE)";
                    }
                }
                else if (BanStatus == BanStatus.Unknown)
                {
                    bannedDescription = "unkn.";
                }
                return bannedDescription;
            }
        }

        /// <summary>
        /// This turns the stored summary of MM/dd/yyyy dates into display dates formatted by
        /// VisualCasinoToolkit.DateFormatter, separated by commas. It returns an empty string when
        /// the summary is null.
        /// </summary>
        public string DateOfBirthSummaryDisplay
        {
            get
            {
                string result = "";
                if (DateOfBirthSummary == null)
                {
                    return "";
                }
                // The summary is split on both spaces and commas, so each date becomes its own
                // token.
                string[] tokens = DateOfBirthSummary.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string str in tokens)
                {
                    DateTime dt;
                    if (DateTime.TryParseExact(str, "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                    {
                        if (string.IsNullOrEmpty(result))
                        {
                            result += VisualCasinoToolkit.DateFormatter(dt);
                        }
                        else
                        {
                            result += ", " + VisualCasinoToolkit.DateFormatter(dt);
                        }
                    }
                    else
                    {
                        // A token that is not an exact MM/dd/yyyy date shows as ", ...". This
                        // happens, for example, when the 50-character cut made by
                        // UpdateDateOfBirthSummary leaves part of a date at the end. If the first
                        // token fails, the result starts with the comma.
                        result += ", ...";
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Public clearance overrides the group list entirely. Otherwise the names of the
        /// non-deleted clearance groups are joined with ", ".
        /// </summary>
        public string ClearanceSummary
        {
            get
            {
                if (IsPublicClearance)
                {
                    return "Public (All Users)";
                }

                string result = "";
                foreach (PersonClearanceGroup pcg in this.ClearanceGroups)
                {
                    if (!pcg.IsDeleted)
                    {
                        result = Renronia.Toolkit.AddToken(result, pcg.ClearanceGroupName, ", ");
                    }
                }
                // The " (System Group)" suffix is removed both with and without its leading space,
                // so whichever form AddToken produced disappears.
                return result.Replace(" (System Group)", "").Replace("(System Group)", "");
            }
        }

        /// <summary>
        /// An empty list makes the record public. Otherwise the record becomes non-public and one
        /// new PersonClearanceGroup is appended for each default. Groups that are already present
        /// are kept, and defaults must not be null.
        /// </summary>
        public void SetDefaultClearance(List<ClearanceGroup> defaults)
        {
            if (defaults.Count == 0)
            {
                IsPublicClearance = true;
                return;
            }

            IsPublicClearance = false;
            foreach (ClearanceGroup cg in defaults)
            {
                PersonClearanceGroup pcg = new PersonClearanceGroup();
                pcg.ClearanceGroupGUID = cg.ClearanceGroupGUID;
                pcg.ClearanceGroupName = cg.ClearanceGroupName;
                ClearanceGroups.Add(pcg);
            }
        }

        public Guid DispatchEmployeeGuid
        {
            get { return dispatchEmployeeGuid; }
            set { dispatchEmployeeGuid = value; }
        }

        public bool DispatchEmployeeIsActive { get; set; }

        public bool ResetLastModifiedDate
        {
            get { return resetLastModifiedDate; }
            set { resetLastModifiedDate = value; }
        }

        public List<Alias> Aliases
        {
            get { return aliases; }
        }

        public List<DateOfBirth> BirthDates
        {
            get { return birthDates; }
        }

        public List<PersonKeyword> Keywords
        {
            get { return keywords; }
        }

        public List<PersonGroup> Groups
        {
            get { return groups; }
        }

        public List<PersonClearanceGroup> ClearanceGroups
        {
            get { return clearanceGroups; }
        }

        /// <summary>
        /// This finds other persons who share any of this person's groups, ordered by last and
        /// first name. It returns an empty list, without touching the database, when there are no
        /// groups; deleted groups are still passed to the criteria.
        /// </summary>
        public List<Person> GetAssociates(bool hasPatronsLocalSearchPermission, bool hasPatronsCIDSearchPermission)
        {
            List<Person> result = new List<Person>();
            if (Groups.Count > 0)
            {
                PersonSearchCriteria sc = new PersonSearchCriteria();
                sc.hasPatronsLocalSearchPermission = hasPatronsLocalSearchPermission;
                sc.hasPatronsCIDSearchPermission = hasPatronsCIDSearchPermission;
                sc.AddGroups(this.Groups);
                string errorString;
                // The row limit is FLEN_AliasSummary (100), passed as maxResults. The WHERE clause
                // comes from the search criteria together with the two search-permission flags.
                string query = GetPropertiesSelectFrom(FLEN_AliasSummary) + sc.GetWhereClauseSQL(out errorString) + @"
ORDER BY Persons.LastName, Persons.FirstName";
                DbConnection connection = Database2.ControlDbFactory.CreateConnection();
                try
                {
                    using (DbCommand cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = query;
                        using (DbDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Person person = new Person();
                                person.SetPropertiesWithReader(reader);
                                // The query matches this person too, so the row whose RecordID
                                // equals this record's own RecordID is skipped.
                                if (!person.RecordID.Equals(RecordID))
                                {
                                    result.Add(person);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // The connection comes from Database2.ControlDbFactory and is released in
                    // finally, even when the read throws.
                    Database2.DisposeConnection(connection);
                }
            }
            return result;
        }

        public IdRecordData IdRecordData
        {
            get
            {
                // The ID record is created on first access with the current customer id and
                // PersonId. SaveChildren copies fresh ids onto it before each save, so ids that
                // change later are not lost.
                if (idRecordData == null)
                {
                    idRecordData = new IdRecordData(this.createdByCustomerId, this.personId);
                }
                return idRecordData;
            }
            set { idRecordData = value; }
        }

        public List<TemplateImage> TemplateImageList
        {
            get
            {
                // The getter never returns null, so callers can add to the list straight away.
                // Reading it creates the list, which SaveChildren and Dispose then process.
                if (templateImageList == null)
                {
                    templateImageList = new List<TemplateImage>();
                }
                return templateImageList;
            }
        }

        private event EventHandler templateImageChanged;

        /// <summary>
        /// The event is exposed through explicit accessors over the private delegate, so only
        /// DoTemplateImageChanged can raise it.
        /// </summary>
        public event EventHandler TemplateImageChanged
        {
            add { templateImageChanged += value; }
            remove { templateImageChanged -= value; }
        }

        /// <summary>
        /// Once the object is disposing (killThreads is set), the newly assigned template image is
        /// disposed and cleared instead of being announced. This stops images assigned late, for
        /// example by a background photo fetch, from being left undisposed.
        /// </summary>
        private void DoTemplateImageChanged()
        {
            if (this.killThreads)
            {
                if (templateImage != null)
                {
                    templateImage.Dispose();
                    templateImage = null;
                }
                return;
            }
            if (templateImageChanged != null)
            {
                templateImageChanged(this, EventArgs.Empty);
            }
        }
        public TemplateImage TemplateImage
        {
            get { return templateImage; }
            // Only a change of reference counts. Assigning the same object again raises nothing,
            // while assigning null to a set image does raise the event.
            set
            {
                if (!Object.ReferenceEquals(templateImage, value))
                {
                    templateImage = value;
                    DoTemplateImageChanged();
                }
            }
        }

        public Guid DivisionGuid
        {
            get { return divisionGuid; }
            set { divisionGuid = value; }
        }

        public string DivisionCode
        {
            get { return divisionCode; }
            set { divisionCode = value; }
        }

        public string DivisionName
        {
            get { return divisionName; }
            set { divisionName = value; }
        }

        public Guid DepartmentGuid
        {
            get { return departmentGuid; }
            set { departmentGuid = value; }
        }

        public string DepartmentCode
        {
            get { return departmentCode; }
            set { departmentCode = value; }
        }

        public string DepartmentName
        {
            get { return departmentName; }
            set { departmentName = value; }
        }

        public string PositionCode
        {
            get { return positionCode; }
            set { positionCode = value; }
        }

        public string PositionName
        {
            get { return positionName; }
            set { positionName = value; }
        }

        /// <summary>
        /// A group marked deleted does not count, so a person whose groups are all pending deletion
        /// reads as having none.
        /// </summary>
        public bool HasGroups
        {
            get
            {
                foreach (PersonGroup pg in groups)
                {
                    if (!pg.IsDeleted)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        #region constructors
        /// <summary>
        /// A new instance is registered with DisposableTracker, marked modified and not in the
        /// database, and bound to the Persons table with PersonGuid as its record id column. The
        /// first save therefore inserts it.
        /// </summary>
        public Person()
            : base()
        {
            DisposableTracker.AddCount(this);
            this.IsModified = true;
            this.InDatabase = false;
            this.tableName = "Persons";
            this.recordIDFieldName = "PersonGuid";
           
        }

        /// <summary>
        /// The finalizer only sets killThreads. Child objects are not disposed from it, since they
        /// may already have been finalized.
        /// </summary>
        ~Person()
        {
            Dispose(false);
        }

        /// <summary>
        /// Managed children are released only when disposing is true. The template images, the
        /// single template image and the ID record are each disposed and then set to null, so a
        /// second call finds nothing left to release.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            this.killThreads = true;
            if (disposing)
            {
                DisposableTracker.RemoveCount(this);
                if (templateImageList != null)
                {
                    foreach (TemplateImage tmg in templateImageList)
                    {
                        tmg.Dispose();
                    }
                    templateImageList = null;
                }
                if (templateImage != null)
                {
                    templateImage.Dispose();
                    templateImage = null;
                }
                if (idRecordData != null)
                {
                    idRecordData.Dispose();
                    idRecordData = null;
                }
            }
        }

        /// <summary>
        /// killThreads is set before the children are disposed, so a template image assigned during
        /// disposal is disposed rather than announced. SuppressFinalize stops the finalizer from
        /// running afterwards.
        /// </summary>
        public void Dispose()
        {
            this.killThreads = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region DataAccess

        /// <summary>
        /// BeforeSave runs inside the save transaction and does nothing extra for a record being
        /// deleted. Otherwise it assigns a PersonId when needed, then updates facial-recognition
        /// data, then stamps the server time. The id comes first so that the recognition update
        /// sees the final PersonId.
        /// </summary>
        protected override void BeforeSave(DbConnection con, DbTransaction tx)
        {
            base.BeforeSave(con, tx);
            if (!this.IsDeleted)
            {
                // A new record (PersonId 0) or a record moved between CID and local must draw a
                // fresh id from the right range. For example, a local record with id 16001 that is
                // switched to CID gets the next free id at or below 14999.
                if (personId <= 0 || this.originalIsCid != this.isCid)
                {
                    ForceNewPersonId(con, tx);
                }

                if (facialRecognitionPersonManager != null && !suppressFacialRecognition && UpdateFRData)
                {
                    facialRecognitionPersonManager.UpdateData(con, tx, this);
                }

                if (resetLastModifiedDate)
                {
                    // The server clock is used rather than DateTime.Now, so timestamps from
                    // different workstations stay consistent.
                    this.LastModifiedDate = SQLUtils.GetServerDateTime(con, tx);
                }
            }
        }

        /// <summary>
        /// The record is stamped with the local customer code and id even when it is a CID record.
        /// A CID id is one more than the largest existing id between 1 and 14999. A local id comes
        /// from the PersonID auto-increment, but if that value falls below 15000 the code instead
        /// takes one more than the largest id at or above 15000. For example, an auto-increment
        /// value of 900 and a local maximum of 15230 give 15231.
        /// </summary>
        public void ForceNewPersonId(DbConnection conn, DbTransaction trans)
        {
            this.createdByCustomerCode = LocalCustomerCode;
            this.createdByCustomerId = LocalCustomerId;
            if (isCid)
            {
                personId = GetNextPersonId(conn, trans, CIDCustomerId, 14999);
            }
            else
            {
                personId = SQLUtils.GetNextAutoInc(conn, trans, "PersonID");
                if (personId < 15000)
                {
                    personId = GetNextPersonId(conn, trans, 15000, int.MaxValue);
                }
            }
            // After a fresh id is assigned, the CID flag counts as unchanged, so a second
            // BeforeSave in the same save does not draw another id.
            originalIsCid = isCid;
        }

        /// <summary>
        /// This returns MAX(PersonID) + 1 among rows with ids between min and max inclusive. Ids
        /// outside the range are ignored, which keeps the CID and local ranges from interfering.
        /// The command runs inside the caller's transaction.
        /// </summary>
        int GetNextPersonId(DbConnection connection, DbTransaction trans, int min, int max)
        {
            using (DbCommand query = connection.CreateCommand())
            {
                query.Transaction = trans;
                query.CommandText = @"SELECT MAX(PersonID) AS MaxID 
FROM Persons
WHERE Persons.PersonID >= @Min
AND Persons.PersonID <= @Max
";
                ConnectionUtils.AddParameter(query, "Max", max);
                ConnectionUtils.AddParameter(query, "Min", min);
                using (DbDataReader reader = query.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return ReaderUtils.ReadInt(reader, "MaxID") + 1;
                    }
                    else
                    {
                        // The min fallback is used only when the query yields no row at all.
                        return min;
                    }
                }
            }
        }

        /// <summary>
        /// This writes only the IsCidOnHold column for this PersonGuid. It bypasses the normal
        /// save, so LastModifiedDate, the other fields and the children are left unchanged.
        /// </summary>
        public void UpdateCidOnHold(DbConnection connection, DbTransaction trans)
        {
            string sql = "UPDATE Persons SET IsCidOnHold = @IsCidOnHold WHERE PersonGuid = @PersonGuid";
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("IsCidOnHold", this.isCidOnHold);
            parameters.Add("PersonGuid", RecordID);
            ConnectionUtils.ExecuteNonQuery(connection, trans, sql, parameters);
        }

        /// <summary>
        /// This fills the fields from one row of the GetPropertiesSelectFrom query; the child lists
        /// are loaded separately by FetchChildren. Columns that may be missing from the row are
        /// read inside try blocks and fall back to defaults.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            type = PersonEnums.GetPersonType(SQLUtils.ReadString(reader, "PersonType"));
            // The stored gender text must match a PersonGender name exactly, because Enum.Parse
            // throws for an unknown name.
            gender = (PersonGender)Enum.Parse(typeof(PersonGender), SQLUtils.ReadString(reader, "Gender"));
            createdByCustomerCode = SQLUtils.ReadString(reader, "CreatedByCustomerCode");
            createdByCustomerId = SQLUtils.ReadInt32(reader, "CreatedByCustomerId");
            personId = SQLUtils.ReadInt32(reader, "PersonId");
            firstName = SQLUtils.ReadString(reader, "FirstName");
            middleName = SQLUtils.ReadString(reader, "MiddleName");
            lastName = SQLUtils.ReadString(reader, "LastName");
            // If the Suspect7 columns are absent, this read throws and turns the static
            // hasVC7Fields off. Later saves, XML export and XML import then skip those fields for
            // every instance. A later successful read turns it back on.
            try
            {
                Suspect7Id = SQLUtils.ReadString(reader, "Suspect7Id");
                Suspect7Source = SQLUtils.ReadString(reader, "Suspect7Source");
                hasVC7Fields = true;
            }
            catch
            {
                Suspect7Id = "";
                Suspect7Source = "";
                hasVC7Fields = false;
            }
            eyeColor = SQLUtils.ReadString(reader, "EyeColor");
            hairColor = SQLUtils.ReadString(reader, "HairColor");
            height = SQLUtils.ReadInt32(reader, "Height");
            weight = SQLUtils.ReadInt32(reader, "Weight");
            race = SQLUtils.ReadString(reader, "Race");
            build = SQLUtils.ReadString(reader, "Build");
            physicalComments = SQLUtils.ReadString(reader, "PhysicalCommentsMix");
            street = SQLUtils.ReadString(reader, "AddressStreet");
            city = SQLUtils.ReadString(reader, "AddressCity");
            stateProvince = SQLUtils.ReadString(reader, "AddressStateProvince");
            zipPostalCode = SQLUtils.ReadString(reader, "AddressZipCode");
            country = SQLUtils.ReadString(reader, "AddressCountry");
            phone = SQLUtils.ReadString(reader, "PhoneNumber");
            email = SQLUtils.ReadString(reader, "Email");
            licenseNumber = SQLUtils.ReadString(reader, "LicenseNumber");
            licenseStateProvince = SQLUtils.ReadString(reader, "LicenseStateProvince");
            licenseCountry = SQLUtils.ReadString(reader, "LicenseCountry");
            ssn = SQLUtils.ReadString(reader, "SSN");
            category = SQLUtils.ReadString(reader, "Category");
            accountNumber = SQLUtils.ReadString(reader, "AccountNumber");
            employeeNumber = SQLUtils.ReadString(reader, "EmployeeNumber");
            positionGuid = SQLUtils.ReadGuid(reader, "PositionGuid");
            isActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
            aliasSummary = SQLUtils.ReadString(reader, "AliasSummary");
            dateOfBirthSummary = SQLUtils.ReadString(reader, "DateOfBirthSummary");
            // GroupSummary and KeywordSummary come from database functions in the SELECT. A reader
            // built from another query may lack them, so they default to empty strings.
            try
            {
                groupSummary = SQLUtils.ReadString(reader, "GroupSummary");
                keywordSummary = SQLUtils.ReadString(reader, "KeywordSummary");
            }
            catch
            {
                groupSummary = "";
                keywordSummary = "";
            }
            // These two columns come from the LEFT JOIN to DispatchEmployees. They default to
            // Guid.Empty and false when the reader does not carry them.
            try
            {
                dispatchEmployeeGuid = SQLUtils.ReadGuid(reader, "DispatchEmployeeGuid");
                DispatchEmployeeIsActive = SQLUtils.ReadLogicalInt(reader, "DispatchEmployeeIsActive");
            }
            catch
            {
                this.dispatchEmployeeGuid = Guid.Empty;
                this.DispatchEmployeeIsActive = false;
            }
            LastModifiedDate = SQLUtils.ReadDateTime(reader, "LastModifiedDate");
            isCid = SQLUtils.ReadBoolean(reader, "IsCID");
            // The loaded CID flag becomes the baseline that BeforeSave compares against, so
            // loading alone never triggers a new PersonId.
            originalIsCid = isCid;
            isCidOnHold = SQLUtils.ReadLogicalInt(reader, "IsCIDOnHold");
            isTempBanned = SQLUtils.ReadLogicalInt(reader, "IsTempBanned");
            tempBannedDate = SQLUtils.ReadDateTime(reader, "TempBannedDate");
            isPermanentlyBanned = SQLUtils.ReadLogicalInt(reader, "IsPermanentlyBanned");
            isSelfExcluded = SQLUtils.ReadLogicalInt(reader, "IsSelfExcluded");
            // When BanStatus is null in the row, it is derived from the ban flags, with permanent
            // taking precedence over temporary.
            if (SQLUtils.IsDBNull(reader, "BanStatus"))
            {
                if (isPermanentlyBanned)
                {
                    banStatus = BanStatus.PermanentlyBanned;
                }
                else if (isTempBanned)
                {
                    banStatus = BanStatus.TempBanned;
                }
                else
                {
                    banStatus = BanStatus.NotBanned;
                }
            }
            else
            {
                banStatus = PersonEnums.GetBanStatus(SQLUtils.ReadString(reader, "BanStatus"));
            }

            dob = SQLUtils.ReadDateTime(reader, "DOB");
            // A null IsPublicClearance counts as public.
            if (SQLUtils.IsDBNull(reader, "IsPublicClearance"))
            {
                this.IsPublicClearance = true;
            }
            else
            {
                this.IsPublicClearance = SQLUtils.ReadLogicalInt(reader, "IsPublicClearance");
            }

            // The child lists are emptied because a single row carries none of them. FetchChildren
            // is needed to refill them; otherwise a later save would treat the lists as empty.
            Keywords.Clear();
            Groups.Clear();
            ClearanceGroups.Clear();
            this.DivisionGuid = SQLUtils.ReadGuid(reader, "DivisionGuid");
            this.DivisionCode = SQLUtils.ReadString(reader, "DivisionCode");
            this.DivisionName = SQLUtils.ReadString(reader, "DivisionName");
            this.DepartmentGuid = SQLUtils.ReadGuid(reader, "DepartmentGuid");
            this.DepartmentCode = SQLUtils.ReadString(reader, "DepartmentCode");
            this.DepartmentName = SQLUtils.ReadString(reader, "DepartmentName");
            this.PositionCode = SQLUtils.ReadString(reader, "PositionCode");
            this.PositionName = SQLUtils.ReadString(reader, "PositionName"); 
        }

        /// <summary>
        /// Clear resets every field to a new-record state while keeping the object. PersonId
        /// becomes 0, so the next save draws a new id. A running template-image fetch is cancelled
        /// first so that it stops filling this object.
        /// </summary>
        public override void Clear()
        {            
            base.Clear();
            if (this.TemplateImageThread != null)
            {
                this.cts.Cancel();
                this.TemplateImageThread = null;
            }
            this.type = PersonType.Patron;
            this.gender = PersonGender.Male;
            this.createdByCustomerCode = LocalCustomerCode;
            this.createdByCustomerId = LocalCustomerId;
            this.personId = 0;
            this.firstName = "";
            this.middleName = "";
            this.lastName = "";
            this.Suspect7Id = "";
            this.Suspect7Source = "";
            this.eyeColor = "";
            this.hairColor = "";
            this.height = 0;
            this.weight = 0;
            this.race = "";
            this.build = "";
            this.physicalComments = "";
            this.street = "";
            this.city = "";
            this.stateProvince = "";
            this.zipPostalCode = "";
            this.country = "";
            this.phone = "";
            this.email = "";
            this.licenseNumber = "";
            this.licenseStateProvince = "";
            this.licenseCountry = "";
            this.ssn = "";
            this.category = "";
            this.accountNumber = "";
            this.employeeNumber = "";
            this.positionGuid = Guid.Empty;
            // A cleared record starts out active, unlike the field initialiser, which is false.
            this.isActive = true;
            this.aliasSummary = "";
            this.dateOfBirthSummary = "";
            this.groupSummary = "";
            this.keywordSummary = "";
            this.LastModifiedDate = System.DateTime.Now;
            this.resetLastModifiedDate = true;
            this.isCid = false;
            this.originalIsCid = false;
            this.isCidOnHold = false;
            this.isTempBanned = false;
            this.tempBannedDate = DateTime.MinValue;
            this.isPermanentlyBanned = false;
            this.banStatus = BanStatus.NotBanned;
            this.dob = DateTime.MinValue;
            this.isSelfExcluded = false;
            this.IsPublicClearance = true;
            this.dispatchEmployeeGuid = Guid.Empty;
            this.DispatchEmployeeIsActive = false;
            // The ID record is cleared in place rather than dropped, so SaveChildren still writes
            // it with the new ids.
            if (idRecordData != null)
            {
                idRecordData.Clear();
            }
            if (templateImageList != null)
            {
                // The list's template images are disposed and removed, while the list object
                // itself is kept; the single TemplateImage is left untouched.
                foreach (TemplateImage tmg in templateImageList)
                {
                    tmg.Dispose();
                }
                templateImageList.Clear();
            }
            Keywords.Clear();
            Groups.Clear();
            ClearanceGroups.Clear();
            this.DivisionGuid = Guid.Empty;
            this.DivisionCode = "";
            this.DivisionName = "";
            this.DepartmentGuid = Guid.Empty;
            this.DepartmentCode = "";
            this.DepartmentName = "";
            this.PositionCode = "";
            this.PositionName = "";
        }

        /// <summary>
        /// The summary is rebuilt from the non-deleted aliases, each written as "First Middle Last"
        /// and joined with ", ". It is then cut to FLEN_AliasSummary (100) characters so it fits
        /// the column.
        /// </summary>
        public void UpdateAliasSummary()
        {
            AliasSummary = "";
            foreach (Alias a in Aliases)
            {
                if (!a.IsDeleted)
                {
                    AliasSummary = Renronia.Toolkit.AddToken(AliasSummary, a.FirstName + " " + a.MiddleName + " " + a.LastName, ", ");
                }
            }
            if (AliasSummary.Length > FLEN_AliasSummary)
            {
                AliasSummary = AliasSummary.Substring(0, FLEN_AliasSummary);
            }
        }
        /// <summary>
        /// Dates are added in a fixed order: the main DOB first, then the non-deleted BirthDates,
        /// then the dates of birth on non-deleted aliases. Each is written as MM/dd/yyyy, the
        /// format DateOfBirthSummaryDisplay parses back. DateTime.MinValue counts as no date, and
        /// the total is cut to 50 characters.
        /// </summary>
        public void UpdateDateOfBirthSummary()
        {
            DateOfBirthSummary = "";
            if (DOB > DateTime.MinValue)
            {
                DateOfBirthSummary = Renronia.Toolkit.AddToken(DateOfBirthSummary, string.Format("{0:MM/dd/yyyy}", DOB), ", ");
            }
            foreach (DateOfBirth db in BirthDates)
            {
                if (!db.IsDeleted)
                {
                    DateOfBirthSummary = Renronia.Toolkit.AddToken(DateOfBirthSummary, string.Format("{0:MM/dd/yyyy}", db.BirthDate), ", ");
                }
            }
            foreach (Alias a in Aliases)
            {
                if (!a.IsDeleted && a.DOB > DateTime.MinValue)
                {
                    DateOfBirthSummary = Renronia.Toolkit.AddToken(DateOfBirthSummary, string.Format("{0:MM/dd/yyyy}", a.DOB), ", ");
                }
            }
            if (DateOfBirthSummary.Length > FLEN_DateOfBirthSummary)
            {
                DateOfBirthSummary = DateOfBirthSummary.Substring(0, FLEN_DateOfBirthSummary);
            }
        }
        /// <summary>
        /// The decision comes from the CanDeletePerson stored procedure for this RecordID, through
        /// the static overload below.
        /// </summary>
        public override bool CanDelete(DbConnection connection, DbTransaction transaction, out string noDeleteReason)
        {
            return CanDelete(connection, transaction, this.RecordID, out noDeleteReason);
        }

        /// <summary>
        /// This lists the column values for the Persons insert or update, after the base class adds
        /// its own columns.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            values.AddFieldValue("PersonType", type.ToString());
            values.AddFieldValue("Gender", gender.ToString());
            values.AddFieldValue("CreatedByCustomerCode", createdByCustomerCode);
            values.AddFieldValue("CreatedByCustomerId", createdByCustomerId);
            values.AddFieldValue("PersonId", personId);
            values.AddFieldValue("FirstName", firstName);
            values.AddFieldValue("MiddleName", middleName);
            values.AddFieldValue("LastName", lastName);
            // The Suspect7 columns are written only while the last read showed that the table has
            // them.
            if (hasVC7Fields)
            {
                values.AddFieldValue("Suspect7Id", Suspect7Id);
                values.AddFieldValue("Suspect7Source", Suspect7Source);
            }
            values.AddFieldValue("EyeColor", eyeColor);
            values.AddFieldValue("HairColor", hairColor);
            values.AddFieldValue("Height", height);
            values.AddFieldValue("Weight", weight);
            values.AddFieldValue("Race", race);
            values.AddFieldValue("Build", build);
            // Null comments are stored as an empty string. Otherwise the value is added with an
            // 8000-character limit and its stored field value is prefixed with "N".
            if (PhysicalComments == null)
            {
                values.AddFieldValue("PhysicalComments", "");
            }
            else
            {
                FieldValuesList.DbObjectFieldValue tempFieldValue = values.AddFieldValue("PhysicalComments", physicalComments, 8000);
                tempFieldValue.Value = "N" + tempFieldValue.Value;
            }
            values.AddFieldValue("AddressStreet", street);
            values.AddFieldValue("AddressCity", city);
            values.AddFieldValue("AddressStateProvince", stateProvince);
            values.AddFieldValue("AddressZipCode", zipPostalCode);
            values.AddFieldValue("AddressCountry", country);
            values.AddFieldValue("PhoneNumber", phone);
            values.AddFieldValue("Email", email);
            values.AddFieldValue("LicenseNumber", licenseNumber);
            values.AddFieldValue("LicenseStateProvince", licenseStateProvince);
            values.AddFieldValue("LicenseCountry", licenseCountry);
            values.AddFieldValue("SSN", ssn);
            values.AddFieldValue("Category", category);
            values.AddFieldValue("AccountNumber", accountNumber);
            values.AddFieldValue("EmployeeNumber", employeeNumber);
            values.AddFieldValue("PositionGuid", positionGuid);
            values.AddFieldValue("IsActive", isActive);
            // The alias and date-of-birth summaries are passed with their column lengths as the
            // field limits.
            values.AddFieldValue("AliasSummary", aliasSummary, FLEN_AliasSummary);
            values.AddFieldValue("DateOfBirthSummary", DateOfBirthSummary, FLEN_DateOfBirthSummary);
            values.AddFieldValue("LastModifiedDate", LastModifiedDate);
            values.AddFieldValue("IsCID", isCid);
            // Writing the CID flag makes it the new baseline, so a change is acted on only once.
            this.originalIsCid = isCid;            
            values.AddFieldValue("IsCIDOnHold", isCidOnHold);
            values.AddFieldValue("IsTempBanned", isTempBanned);
            values.AddFieldValue("TempBannedDate", tempBannedDate);
            values.AddFieldValue("IsPermanentlyBanned", isPermanentlyBanned);
            // BanStatus is brought into line with the ban flags before it is written: permanent
            // overrides temporary, and with neither flag set the existing status (for example
            // Unknown or NotBanned) is kept.
            if (this.IsPermanentlyBanned)
            {
                banStatus = BanStatus.PermanentlyBanned;
            }
            else if (this.IsTempBanned)
            {
                banStatus = BanStatus.TempBanned;
            }
            values.AddFieldValue("BanStatus", banStatus.ToString());            
            values.AddFieldValue("DOB", dob);
            values.AddFieldValue("IsSelfExcluded", isSelfExcluded);
            values.AddFieldValue("IsPublicClearance", isPublicClearance);
        }

        /// <summary>
        /// This is a case-insensitive match on the Keyword text. With searchDeleted false, keywords
        /// pending deletion are ignored, so a deleted keyword can be added again as a new one.
        /// </summary>
        public bool HasKeyword(string keyword, bool searchDeleted)
        {
            bool result = false;
            if (this.Keywords != null)
            {
                foreach (PersonKeyword pk in this.Keywords)
                {
                    if (!pk.IsDeleted || searchDeleted)
                    {
                        if (string.Equals(pk.Keyword, keyword, StringComparison.InvariantCultureIgnoreCase))
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// An alias matches only if it is not deleted, has exactly the same DOB, and has the same
        /// first, middle and last names compared case-insensitively. ImportFromVC7 uses this to
        /// skip aliases that are already present.
        /// </summary>
        private bool HasAlias(string first, string middle, string last, DateTime dob)
        {
            foreach (Alias a in aliases)
            {
                if (!a.IsDeleted && a.DOB == dob &&
                    string.Equals(a.FirstName, first, StringComparison.InvariantCultureIgnoreCase) &&
                    string.Equals(a.MiddleName, middle, StringComparison.InvariantCultureIgnoreCase) &&
                    string.Equals(a.LastName, last, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This is a case-insensitive match on GroupName, with the same searchDeleted rule as
        /// HasKeyword.
        /// </summary>
        public bool HasGroup(string group, bool searchDeleted)
        {
            bool result = false;
            if (Groups != null)
            {
                foreach (PersonGroup pg in Groups)
                {
                    if (!pg.IsDeleted || searchDeleted)
                    {
                        if (string.Equals(pg.GroupName, group, StringComparison.InvariantCultureIgnoreCase))
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        public string SelectQuery
        {
            get
            {
                return GetPropertiesSelectFrom(null);
            }
        }

        /// <summary>
        /// This joins the SELECT list and the FROM clause. For example, 100 gives "SELECT TOP 100
        /// Persons.*, …" followed by the FROM clause, and null gives no row limit. Callers append
        /// their own WHERE and ORDER BY.
        /// </summary>
        public static string GetPropertiesSelectFrom(int? maxResults = null)
        {
            return GetPropertiesSelect(maxResults) + "\r\n" + GetPropertiesFrom();
        }

        /// <summary>
        /// Besides every Persons column, the SELECT pulls keyword and group summaries from database
        /// functions and the dispatch-employee columns that SetPropertiesWithReader reads inside
        /// try blocks.
        /// </summary>
        public static string GetPropertiesSelect(int? maxResults)
        {
            string result;
            if (maxResults.HasValue)
            {
                result = "SELECT TOP " + maxResults.Value.ToString();
            }
            else
            {
                result = "SELECT";
            }
            result += " Persons.*, \r\n" +
"dbo.fn_PersonKeywordSummary(Persons.PersonGuid) as KeywordSummary, \r\n" +
"dbo.fn_PersonGroupSummary(Persons.PersonGuid) as GroupSummary,\r\n" +
"DispatchEmployees.DispatchEmployeeGuid,\r\n" +
"DispatchEmployees.IsActive as DispatchEmployeeIsActive\r\n";
            return result;
        }

        /// <summary>
        /// The query reads from SearchPersons under the alias Persons, so the WHERE clauses
        /// elsewhere can refer to Persons.*. The LEFT JOIN keeps persons who have no
        /// DispatchEmployees row.
        /// </summary>
        public static string GetPropertiesFrom()
        {
            return @"FROM SearchPersons AS Persons
LEFT JOIN DispatchEmployees
ON DispatchEmployees.EmployeeGuid = Persons.PersonGuid
";
        }

        /// <summary>
        /// The CanDeletePerson procedure returns one row with CanDelete and NoDeleteReason. An
        /// empty result is treated as an error and throws, rather than being read as permission.
        /// </summary>
        public static bool CanDelete(DbConnection connection, DbTransaction trans, Guid personGuid, out string noDeleteReason)
        {
            using (DbDataReader reader = Renronia.Data.ADOHelper.ExecuteReader(connection, trans, "EXECUTE dbo.CanDeletePerson @PersonGUID = " + Renronia.Toolkit.GuidToQuotedStr(personGuid)))
            {
                if (reader.Read())
                {
                    noDeleteReason = Renronia.Data.SQLUtils.ReadString(reader, "NoDeleteReason");
                    return Renronia.Data.SQLUtils.ReadLogicalInt(reader, "CanDelete");
                }
                throw new Exception("No rows returned from CanDeletePerson stored procedure");
            }
        }

        /// <summary>
        /// This looks the record up by its customer id and PersonId and returns DateTime.MinValue
        /// when there is no such row. The parameters are SqlClient objects, so the connection must
        /// be a SQL Server connection.
        /// </summary>
        public static DateTime GetLastModifiedDate(DbConnection connection, DbTransaction trans, int PersonCreatedByCustomerId, int PersonId)
        {
            string query = @"SELECT LastModifiedDate
FROM Persons
WHERE Persons.CreatedByCustomerId = @CreatedByCustomerId
AND Persons.PersonId = @PersonId";
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = query;

                DbParameter param1 = new System.Data.SqlClient.SqlParameter();
                param1.DbType = System.Data.DbType.Int32;
                param1.ParameterName = "CreatedByCustomerId";
                param1.Value = PersonCreatedByCustomerId;
                cmd.Parameters.Add(param1);

                DbParameter param2 = new System.Data.SqlClient.SqlParameter();
                param2.DbType = System.Data.DbType.Int32;
                param2.ParameterName = "PersonId";
                param2.Value = PersonId;
                cmd.Parameters.Add(param2);

                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return SQLUtils.ReadDateTime(reader, "LastModifiedDate");
                    }
                    else
                    {
                        return DateTime.MinValue;
                    }
                }
            }
        }

        /// <summary>
        /// These Fetch overloads build the full SELECT with a WHERE clause and hand it to the base
        /// Fetch, which fills this object. The bool result is the base Fetch's.
        /// </summary>
        public bool Fetch(DbConnection connection, Guid fetchGuid)
        {
            string query = GetPropertiesSelectFrom(null) +
                "\r\nWHERE Persons.PersonGuid = " + Renronia.Toolkit.GuidToQuotedStr(fetchGuid);
            return this.Fetch(connection, query);
        }

        public bool Fetch(DbConnection connection, int personId)
        {
            string query = GetPropertiesSelectFrom(null) +
                "\r\nWHERE Persons.PersonID = " + personId.ToString();
            return this.Fetch(connection, query);
        }

        /// <summary>
        /// An employee number may appear on several rows. ORDER BY IsActive DESC puts active rows
        /// first, so the row read first is an active one when one exists.
        /// </summary>
        public bool FetchByEmployeeNumber(DbConnection connection, DbTransaction trans, string employeeNumber)
        {
            string query = GetPropertiesSelectFrom(null) +
                "\r\nWHERE Persons.EmployeeNumber = " + Renronia.Data.SQLUtils.ToQuotedString(employeeNumber) +
                "\r\nORDER BY Persons.IsActive DESC ";
            return this.Fetch(connection, trans, query);
        }

        /// <summary>
        /// This is the lookup ImportFromVC7 uses to find the local copy of an external suspect.
        /// Active rows are ordered first, as in FetchByEmployeeNumber.
        /// </summary>
        public bool FetchBySuspectId(DbConnection connection, DbTransaction trans, string suspectId)
        {
            string query = GetPropertiesSelectFrom(null) +
                "\r\nWHERE Persons.Suspect7Id = " + Renronia.Data.SQLUtils.ToQuotedString(suspectId) +
                "\r\nORDER BY Persons.IsActive DESC ";
            return this.Fetch(connection, trans, query);
        }

        public override void FetchChildren(DbConnection con, DbTransaction tx)
        {
            FetchChildren(con, tx, false, null);
        }

        /// <summary>
        /// This loads every child list for this RecordID inside the given transaction. Photos load
        /// either synchronously into templateImageList or on a background thread that reports
        /// through the callback.
        /// </summary>
        public void FetchChildren(DbConnection con, DbTransaction tx, bool asyncPhotos, TemplateImage.TemplateImageCallback callback)
        {
            base.FetchChildren(con, tx);
            this.aliases = Alias.FetchAliasesByGuid(con, tx, this.RecordID);
            this.birthDates = DateOfBirth.FetchDatesOfBirthByGuid(con, tx, this.RecordID);
            this.keywords = PersonKeyword.FetchPersonKeywordsForPerson(con, tx, this.RecordID);
            this.groups = PersonGroup.FetchPersonGroupsForPerson(con, tx, this.RecordID);
            // A record not yet in the database gets an empty clearance list instead of a query.
            if (!this.InDatabase)
            {
                this.clearanceGroups.Clear();
            }
            else
            {
                this.clearanceGroups = PersonClearanceGroup.FetchPersonClearanceGroupList(con, tx, this.RecordID);
            }

            // An ID record is created on demand with the current ids and then fetched by
            // PersonGuid.
            if (idRecordData == null)
            {
                idRecordData = new IdRecordData(createdByCustomerId, personId);
            }
            idRecordData.Fetch(con, tx, this.RecordID);
            if (asyncPhotos)
            {
                // The threaded fetch uses its own connection from ControlDbFactory, not the
                // caller's transaction, and fills the person asynchronously.
                TemplateImage.FetchTemplateImageListByPersonThreaded(Alravik.VisualCasino.BL.Database2.ControlDbFactory, this, callback);
            }
            else
            {
                templateImageList = TemplateImage.FetchTemplateImageListByPersonGuid(con, tx, this.RecordID);
            }
        }

        /// <summary>
        /// Every child is pointed at this record's RecordID and saved in the same transaction.
        /// Aliases and birth dates are ranked in list order.
        /// </summary>
        protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            base.SaveChildren(con, tx, commitChanges);
            // Ranks restart at 1 for each list and count deleted entries too. For example, three
            // aliases get ranks 1, 2 and 3, whatever ranks they arrived with.
            int rank = 1;
            if (aliases != null)
            {
                foreach (Alias alias in aliases)
                {
                    alias.PersonGuid = RecordID;
                    alias.Rank = rank++;
                    alias.Save(con, tx, commitChanges);
                }
            }
            rank = 1;
            if (birthDates != null)
            {
                foreach (DateOfBirth birthDate in birthDates)
                {
                    birthDate.PersonGuid = RecordID;
                    birthDate.Rank = rank++;
                    birthDate.Save(con, tx, commitChanges);
                }
            }
            if (Keywords != null)
            {
                foreach (PersonKeyword keyword in Keywords)
                {
                    keyword.PersonGUID = RecordID;
                    keyword.Save(con, tx, commitChanges);
                }
            }
            if (Groups != null)
            {
                foreach (PersonGroup group in Groups)
                {
                    group.PersonGUID = RecordID;
                    group.Save(con, tx, commitChanges);
                }
            }
            // A clearance group that already belongs to a person keeps its PersonGUID; only
            // unassigned ones are attached here.
            foreach (PersonClearanceGroup pcg in ClearanceGroups)
            {
                if (pcg.PersonGUID == Guid.Empty)
                {
                    pcg.PersonGUID = RecordID;
                }
                pcg.Save(con, tx, commitChanges);
            }
            // The ID record receives the current PersonGuid, PersonId and customer id, since these
            // may have changed in BeforeSave.
            if (idRecordData != null)
            {
                idRecordData.PersonGuid = RecordID;
                idRecordData.PersonId = this.PersonId;
                idRecordData.DatabaseId = this.createdByCustomerId;
                // An ID record that is already stored is marked modified and not deleted, so it is
                // written again with the current ids.
                if (idRecordData.InDatabase)
                {
                    idRecordData.SetModifiedFlag();
                    idRecordData.IsDeleted = false;
                }
                idRecordData.Save(con, tx, commitChanges);
            }
            if (templateImageList != null)
            {
                // Deleted images are collected before SaveList so that they are saved (and so
                // removed) first. They are disposed only afterwards, but stay in the list until
                // CommitChildren removes them.
                List<TemplateImage> toClear = new List<TemplateImage>();
                foreach (TemplateImage templateImage in templateImageList)
                {
                    // Only new, live images are attached to this PersonGuid; stored images keep
                    // the person they already have.
                    if (!templateImage.InDatabase && !templateImage.IsDeleted)
                    {
                        templateImage.PersonGuid = RecordID;
                    }
                    if (templateImage.IsDeleted)
                    {
                        toClear.Add(templateImage);
                    }
                }
                DbObject.SaveList(con, tx, templateImageList, commitChanges);
                for (int i = 0; i < toClear.Count; i++)
                {
                    toClear[i].Dispose();
                }
                toClear.Clear();
            }
            // Search tags and dates are rewritten from the current field values on every save.
            TagSaver.SaveTags(this.GetTags(), con, tx, this.DisplayDescription, this.Entity, this.GetDateTimes(), this.RecordID);
        }

        /// <summary>
        /// This removes everything hanging off the person inside the transaction. Each child list
        /// is drained by marking its first item deleted, saving it and removing it, so the lists
        /// end up empty.
        /// </summary>
        protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            if (Aliases != null)
            {
                while (Aliases.Count > 0)
                {
                    Alias delAlias = (Alias)Aliases[0];
                    delAlias.IsDeleted = true;
                    delAlias.Save(con, tx, commitChanges);
                    Aliases.Remove(delAlias);
                }
            }
            if (BirthDates != null)
            {
                while (BirthDates.Count > 0)
                {
                    DateOfBirth delDateOfBirth = (DateOfBirth)BirthDates[0];
                    delDateOfBirth.IsDeleted = true;
                    delDateOfBirth.Save(con, tx, commitChanges);
                    BirthDates.Remove(delDateOfBirth);
                }
            }
            if (Keywords != null)
            {
                while (Keywords.Count > 0)
                {
                    PersonKeyword delKeyword = (PersonKeyword)Keywords[0];
                    delKeyword.IsDeleted = true;
                    delKeyword.Save(con, tx, commitChanges);
                    Keywords.Remove(delKeyword);
                }
            }
            if (Groups != null)
            {
                while (Groups.Count > 0)
                {
                    PersonGroup delGroup = (PersonGroup)Groups[0];
                    delGroup.IsDeleted = true;
                    delGroup.Save(con, tx, commitChanges);
                    Groups.Remove(delGroup);
                }
            }
            while (ClearanceGroups.Count > 0)
            {
                PersonClearanceGroup delClearanceGroup = (PersonClearanceGroup)ClearanceGroups[0];
                delClearanceGroup.IsDeleted = true;
                delClearanceGroup.Save(con, tx, commitChanges);
                ClearanceGroups.Remove(delClearanceGroup);
            }
            if (templateImageList != null)
            {
                while (templateImageList.Count > 0)
                {
                    TemplateImage templateImage = (TemplateImage)templateImageList[0];
                    templateImage.IsDeleted = true;
                    templateImage.Save(con, tx, commitChanges);
                    templateImageList.Remove(templateImage);
                }
            }
            // The ID record is only flagged here. Its stored row is removed by the
            // DeleteIDRecordByPersonGUID procedure below, and CommitChildren drops the flagged
            // object.
            if (idRecordData != null)
            {
                idRecordData.IsDeleted = true;
            }

            DbCommand execCmd;
            execCmd = con.CreateCommand();
            try
            {
                execCmd.Transaction = tx;
                execCmd.CommandText = "DELETE PersonAttachments WHERE PersonGUID = " + Renronia.Toolkit.GuidToQuotedStr(this.RecordID);
                execCmd.ExecuteNonQuery();
            }
            finally
            {
                execCmd.Dispose();
            }

            using (DbCommand cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM PersonDocuments WHERE PersonDocuments.PersonGuid = " + Renronia.Data.SQLUtils.ToQuotedString(this.RecordID);
                cmd.ExecuteNonQuery();
            }
            
            execCmd = con.CreateCommand();
            try
            {
                execCmd.Transaction = tx;
                // Alert recipients are found through a join to MobileAlerts, so they must be
                // deleted before the alerts themselves. Otherwise this join could no longer reach
                // them.
                execCmd.CommandText = @"DELETE MobileAlertRecipients FROM MobileAlertRecipients
INNER JOIN MobileAlerts
ON MobileAlerts.MobileAlertGUID = MobileAlertRecipients.MobileAlertGUID
WHERE MobileAlerts.PersonGUID = " + Renronia.Toolkit.GuidToQuotedStr(this.RecordID);
                execCmd.ExecuteNonQuery();
            }
            finally
            {
                execCmd.Dispose();
            }

            execCmd = con.CreateCommand();
            try
            {
                execCmd.Transaction = tx;
                execCmd.CommandText =  "DELETE MobileAlerts WHERE MobileAlerts.PersonGUID = " + Renronia.Toolkit.GuidToQuotedStr(this.RecordID);
                execCmd.ExecuteNonQuery();
            }
            finally
            {
                execCmd.Dispose();
            }

            execCmd = con.CreateCommand();
            try
            {
                execCmd.Transaction = tx;
                execCmd.CommandText = "DELETE LiveProbeMatches WHERE LiveProbeMatches.PersonGUID = " + Renronia.Toolkit.GuidToQuotedStr(this.RecordID);
                execCmd.ExecuteNonQuery();
            }
            finally
            {
                execCmd.Dispose();
            }

            execCmd = con.CreateCommand();
            try
            {
                execCmd.Transaction = tx;
                execCmd.CommandText = "EXEC DeleteIDRecordByPersonGUID " + Renronia.Toolkit.GuidToQuotedStr(this.RecordID);
                execCmd.ExecuteNonQuery();
            }
            finally
            {
                execCmd.Dispose();
            }
            // Tags go last, after all the dependent rows are gone.
            TagSaver.DeleteTags(con, tx, this.RecordID);
        }

        /// <summary>
        /// This commits the pending state of each child after a save. Deleted template images and a
        /// deleted ID record are dropped, and the facial-recognition suppression is reset for the
        /// next save.
        /// </summary>
        public override void CommitChildren()
        {
            base.CommitChildren();

            foreach (Alias alias in aliases)
            {
                alias.CommitChanges();
            }
            foreach (DateOfBirth birthDate in birthDates)
            {
                birthDate.CommitChanges();
            }
            foreach (PersonKeyword keyword in Keywords)
            {
                keyword.CommitChanges();
            }
            foreach (PersonGroup group in Groups)
            {
                group.CommitChanges();
            }
            foreach (PersonClearanceGroup pcg in ClearanceGroups)
            {
                pcg.CommitChanges();
            }
            if (templateImageList != null)
            {
                // The loop runs backwards so that RemoveAt does not shift items that have not been
                // visited yet.
                for (int i = templateImageList.Count - 1; i >= 0; i--)
                {
                    TemplateImage templateImage = templateImageList[i];
                    templateImage.CommitChanges();
                    if (templateImage.IsDeleted)
                    {
                        templateImageList.RemoveAt(i);
                        templateImage.Dispose();
                    }
                }
            }
            if (idRecordData != null)
            {
                idRecordData.CommitChanges();
                // A committed deletion releases the reference. The next read of IdRecordData then
                // creates a fresh record.
                if (idRecordData.IsDeleted)
                {
                    idRecordData = null;
                }
            }
            suppressFacialRecognition = false;
        }

        public string GetDisplayName()
        {
            return Renronia.Toolkit.PrettyNameLastFirst(firstName, middleName, lastName);
        }

        /// <summary>
        /// This makes the keyword list match newKeywordList, matching values case-insensitively.
        /// For example, existing {A, B} with new {B, C} adds C as a new unsaved keyword, keeps B
        /// and marks A deleted. Nothing is removed from the list, so the next save can delete A.
        /// </summary>
        public void SetKeywords(List<PersonKeyword> newKeywordList)
        {
            foreach (PersonKeyword newKeyword in newKeywordList)
            {
                if (!HasKeyword(newKeyword.Value, false))
                {
                    newKeyword.PersonGUID = RecordID;
                    newKeyword.InDatabase = false;
                    newKeyword.IsModified = true;
                    Keywords.Add(newKeyword);
                }
            }
            foreach (PersonKeyword keyword in Keywords)
            {
                bool delkeyword = true;
                foreach (PersonKeyword newKeyword in newKeywordList)
                {
                    if (newKeyword.Value.Equals(keyword.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        delkeyword = false;
                        break;
                    }
                }
                if (delkeyword)
                {
                    keyword.IsDeleted = true;
                }
            }
        }

        /// <summary>
        /// Groups are synchronised the same way as in SetKeywords: missing values are added as new,
        /// and values absent from newGroupList are marked deleted.
        /// </summary>
        public void SetGroups(List<PersonGroup> newGroupList)
        {
            foreach (PersonGroup newGroup in newGroupList)
            {
                if (!HasGroup(newGroup.Value, false))
                {
                    newGroup.PersonGUID = RecordID;
                    newGroup.InDatabase = false;
                    newGroup.IsModified = true;
                    Groups.Add(newGroup);
                }
            }
            foreach (PersonGroup group in Groups)
            {
                bool deleteGroup = true;
                foreach (PersonGroup newGroup in newGroupList)
                {
                    if (newGroup.Value.Equals(group.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        deleteGroup = false;
                        break;
                    }
                }
                if (deleteGroup)
                {
                    group.IsDeleted = true;
                }
            }
        }

        /// <summary>
        /// Only non-deleted keywords are included, joined with ", ". Unlike the stored
        /// KeywordSummary, this reflects unsaved edits.
        /// </summary>
        public string GetDisplayKeywords()
        {
            string keywordSummary = "";
            foreach (PersonKeyword kw in Keywords)
            {
                if (!kw.IsDeleted)
                {
                    keywordSummary = Renronia.Toolkit.AddToken(keywordSummary, kw.Keyword, ", ");
                }
            }
            return keywordSummary;
        }

        public string GetDisplayGroups()
        {
            string groupSummary = "";
            foreach (PersonGroup g in Groups)
            {
                if (!g.IsDeleted)
                {
                    groupSummary = Renronia.Toolkit.AddToken(groupSummary, g.GroupName, ", ");
                }
            }
            return groupSummary;
        }

        /// <summary>
        /// This returns the first clearance group with that GUID, deleted or not, or null when none
        /// matches.
        /// </summary>
        public PersonClearanceGroup GetClearanceGroupByClearanceGroupGUID(Guid clearanceGroupGUID)
        {
            PersonClearanceGroup result = null;
            foreach (PersonClearanceGroup pcg in clearanceGroups)
            {
                if (pcg.ClearanceGroupGUID.Equals(clearanceGroupGUID))
                {
                    result = pcg;
                    break;
                }
            }
            return result;
        }

        #region object assist
        /// <summary>
        /// The pair of customer id and PersonId identifies the record, and Guid.Empty means no
        /// match. The reader is closed in finally; the command is not put in a using block.
        /// </summary>
        public static Guid GetPersonGuid(DbConnection connection, DbTransaction trans, int createdByCustomerId, int personId)
        {
            DbCommand dbCommand = connection.CreateCommand();
            dbCommand.Transaction = trans;
            dbCommand.CommandText = "SELECT PersonGuid \r\n" +
            "FROM Persons\r\n" +
            "WHERE Persons.CreatedByCustomerID = " + createdByCustomerId.ToString() +
            " AND Persons.PersonID = " + personId.ToString();

            DbDataReader dr = dbCommand.ExecuteReader();
            try
            {
                if (dr.Read())
                {
                    return SQLUtils.ReadGuid(dr, "PersonGuid");
                }
                return Guid.Empty;
            }
            finally
            {
                dr.Close();
            }
        }

        /// <summary>
        /// Only CID records that are also active are counted. If no row is read, the result is 0.
        /// </summary>
        public static int GetCidCount(DbConnection connection, DbTransaction trans)
        {
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = @"SELECT COUNT(*) CidCount
FROM Persons
WHERE IsCID <> 0
AND IsActive <> 0
";

                using (DbDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        return SQLUtils.ReadInt(dr, "CidCount");
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// These distinct category lists, split by the CID flag, are read fresh on every call and
        /// exclude the '&lt;Deleted&gt;' placeholder category.
        /// </summary>
        public static List<string> GetCidCategoryList(DbConnection connection)
        {
            List<string> result = new List<string>();

            string sql = "SELECT DISTINCT Category FROM Persons WHERE Category <> '<Deleted>' AND IsCID <> 0 " +
                "  ORDER BY Category ";

            DbDataReader reader = Renronia.Data.ADOHelper.ExecuteReader(connection, sql);
            string category = null;
            while (reader.Read())
            {
                category = Renronia.Data.SQLUtils.ReadString(reader, "Category");
                result.Add(category);
            }
            reader.Dispose();
            return result;
        }
        public static List<string> GetLocalCategoryList(DbConnection connection)
        {
            List<string> result = new List<string>();

            string sql = "SELECT DISTINCT Category FROM Persons WHERE Category <> '<Deleted>' AND IsCID = 0 " +
                "  ORDER BY Category ";

            DbDataReader reader = Renronia.Data.ADOHelper.ExecuteReader(connection, sql);
            string category = null;
            while (reader.Read())
            {
                category = Renronia.Data.SQLUtils.ReadString(reader, "Category");
                result.Add(category);
            }
            reader.Dispose();
            return result;
        }

        /// <summary>
        /// Builds are read fresh on every call and exclude '&lt;Deleted&gt;'.
        /// </summary>
        public static List<string> GetBuildList(DbConnection connection)
        {
            List<string> result = new List<string>();

            string sql = "SELECT DISTINCT Build FROM Persons WHERE Build <> '<Deleted>' ORDER BY Build ";

            DbDataReader reader = Renronia.Data.ADOHelper.ExecuteReader(connection, sql);
            string build = null;
            while (reader.Read())
            {
                build = Renronia.Data.SQLUtils.ReadString(reader, "Build");
                result.Add(build);
            }
            reader.Dispose();
            return result;
        }

        /// <summary>
        /// This is a static cache: the first call's result is kept for the life of the process.
        /// Later calls ignore their connection, see no new categories, and all share one list
        /// object.
        /// </summary>
        private static List<string> _categoryList = null;
        public static List<string> GetCategoryList(DbConnection connection)
        {
            if (_categoryList != null)
            {
                return _categoryList;
            }

            List<string> result = new List<string>();

            string sql = "SELECT DISTINCT Category FROM Persons WHERE Category <> '<Deleted>' " +
                " " +
                " ORDER BY Category ";

            DbDataReader reader = Renronia.Data.ADOHelper.ExecuteReader(connection, sql);
            string category = null;
            while (reader.Read())
            {
                category = Renronia.Data.SQLUtils.ReadString(reader, "Category");
                result.Add(category);
            }
            reader.Dispose();
            _categoryList = result;
            return result;
        }

        private static List<string> _hairColorList = null;
        /// <summary>
        /// Hair colours are cached the same way as categories. No value is excluded, so nulls or
        /// blanks stored in the table also appear.
        /// </summary>
        public static List<string> GetHairColorList(DbConnection connection)
        {
            if (_hairColorList != null)
            {
                return _hairColorList;
            }

            List<string> result = new List<string>();

            string sql = @"SELECT DISTINCT HairColor FROM Persons " +
                " " +
                " ORDER BY HairColor ";

            DbDataReader dr = Renronia.Data.ADOHelper.ExecuteReader(connection, sql);
            string value = null;
            while (dr.Read())
            {
                value = Renronia.Data.SQLUtils.ReadString(dr, "HairColor");
                result.Add(value);
            }
            dr.Dispose();
            _hairColorList = result;
            return result;
        }

        private static List<string> _eyeColorList = null;
        /// <summary>
        /// Eye colours are cached once per process, like hair colours.
        /// </summary>
        public static List<string> GetEyeColorList(DbConnection connection)
        {
            if (_eyeColorList != null)
            {
                return _eyeColorList;
            }

            List<string> result = new List<string>();

            string sql = @"SELECT DISTINCT EyeColor FROM Persons " +
                " " +
                " ORDER BY EyeColor ";

            DbDataReader dr = Renronia.Data.ADOHelper.ExecuteReader(connection, sql);
            string value = null;
            while (dr.Read())
            {
                value = Renronia.Data.SQLUtils.ReadString(dr, "EyeColor");
                result.Add(value);
            }
            dr.Dispose();
            _eyeColorList = result;
            return result;
        }

        private static List<string> _raceList = null;
        /// <summary>
        /// Races are cached once per process, like hair colours.
        /// </summary>
        public static List<string> GetRaceList(DbConnection connection)
        {
            if (_raceList != null)
            {
                return _raceList;
            }

            List<string> result = new List<string>();

            string sql = @"SELECT DISTINCT Race FROM Persons " +
                " " +
                " ORDER BY Race ";

            DbDataReader dr = Renronia.Data.ADOHelper.ExecuteReader(connection, sql);
            string value = null;
            while (dr.Read())
            {
                value = Renronia.Data.SQLUtils.ReadString(dr, "Race");
                result.Add(value);
            }
            dr.Dispose();
            _raceList = result;
            return result;
        }

        /// <summary>
        /// The where text must be a full clause, including WHERE, or empty. ORDER BY NewID() makes
        /// SQL Server return the rows in random order, so the TOP count yields a random sample.
        /// </summary>
        public static List<Person> GetRandomList(DbConnection connection, DbTransaction trans, int count, string where)
        {
            string orderBy = "ORDER BY NewID()";
            return GetList(connection, trans, GetPropertiesSelectFrom(count) + " " + where + " " + orderBy);
        }

        /// <summary>
        /// Both where and orderBy are inserted verbatim after the FROM clause, so they must include
        /// their own WHERE and ORDER BY keywords.
        /// </summary>
        public static List<Person> GetList(DbConnection connection, DbTransaction tx, string where, string orderBy)
        {
            return GetList(connection, tx, GetPropertiesSelectFrom(null) + " " + where + " " + orderBy);
        }

        /// <summary>
        /// Each row becomes a new Person through SetPropertiesWithReader. No children are loaded,
        /// so the child lists stay empty until FetchChildren is called.
        /// </summary>
        public static List<Person> GetList(DbConnection connection, DbTransaction tx, string query)
        {
            List<Person> result = new List<Person>();
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = query;
                
                using (DbDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        Person person = new Person();
                        person.SetPropertiesWithReader(dr);
                        result.Add(person);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The FetchEmployees stored procedure is called with the position, an active-only switch
        /// and a person to include regardless of the filters. Each returned row is loaded like a
        /// Persons row.
        /// </summary>
        public static List<Person> FetchEmployeeList(DbConnection connection, DbTransaction tx, object positionGUID, bool activeOnly, Guid forceIncludePersonGUID)
        {
            List<Person> employeeList = new List<Person>();
            
            DbCommand cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.CommandText = "FetchEmployees";

            Renronia.Data.SQLUtils.AddParameter(cmd, "@PositionGUID", positionGUID, System.Data.ParameterDirection.Input, System.Data.DbType.Guid);
            Renronia.Data.SQLUtils.AddParameter(cmd, "@ActiveOnly", activeOnly);
            Renronia.Data.SQLUtils.AddParameter(cmd, "@ForceIncludePersonGUID", forceIncludePersonGUID);

            try
            {
                DbDataReader reader = cmd.ExecuteReader();
                try
                {

                    while (reader.Read())
                    {
                        Person person = new Person();
                        person.SetPropertiesWithReader(reader);
                        employeeList.Add(person);
                    }
                }
                finally
                {
                    reader.Dispose();
                }
            }
            finally
            {
                cmd.Dispose();
            }
            return employeeList;
        }

        /// <summary>
        /// The stored procedure deletes the image rows directly by PersonGUID. Any TemplateImage
        /// objects held in memory are left as they are.
        /// </summary>
        public static void DeleteTemplateImages(DbConnection connection, DbTransaction transaction, Guid personGuid)
        {
            DbCommand cmd = connection.CreateCommand();
            try
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "EXEC DeleteTemplateImagesByPersonGUID " + Renronia.Toolkit.GuidToQuotedStr(personGuid);
                cmd.ExecuteNonQuery();
            }
            finally
            {
                cmd.Dispose();
            }
        }

        #endregion

        #region need update
        /// <summary>
        /// With lastFirst, the name is built as "Last, First Middle", like FullName. Otherwise it
        /// is "First Middle Last", with the middle part and its space left out when empty; for
        /// example "John A Smith" or "John Smith". Null parts count as empty.
        /// </summary>
        public string ToFullName(bool lastFirst)
        {
            string middle = "";
            string last = "";
            string first = "";
            if (middleName != null)
            {
                middle = middleName;
            }
            if (lastName != null)
            {
                last = lastName;
            }
            if (firstName != null)
            {
                first = firstName;
            }
            if (lastFirst)
            {
                return last + ", " + first + " " + middle;
            }
            else
            {
                if (!middle.Equals(""))
                {
                    middle += " ";
                }
                return first + " " + middle + last;
            }
        }

        /// <summary>
        /// See the useNewDOB field; the flag only affects ToXml.
        /// </summary>
        public bool UseNewDOB
        {
            get { return useNewDOB; }
            set { useNewDOB = value; }
        }

        public string ToMhtString()
        {
            return ToMhtString(false);
        }

        /// <summary>
        /// This builds a multipart MIME document: the header, an HTML view, the XML record, the ID
        /// record, then a template part and a JPEG part for each non-deleted template image. The
        /// part names count only non-deleted images, so JPG00, JPG01… line up with the image
        /// references that ToMhtHtmlSection writes.
        /// </summary>
        public string ToMhtString(bool backwardCompatible)
        {
            string boundry = "----=_NextPart_VCIV";
            string result = ToMhtHeader(backwardCompatible, boundry);
            // The header declares the boundary without the leading dashes. Each part is introduced
            // by "--" plus the boundary, and the document is closed by that line with "--"
            // appended.
            boundry = "--" + boundry;
            result += Environment.NewLine + Environment.NewLine + boundry + Environment.NewLine + ToMhtHtmlSection();
            result += Environment.NewLine + Environment.NewLine + boundry + Environment.NewLine + ToMhtXmlSection(backwardCompatible);
            result += Environment.NewLine + Environment.NewLine + boundry + Environment.NewLine + ToMhtIdRecord();
            int count = 0;
            foreach (TemplateImage templateImage in this.TemplateImageList)
            {
                if (!templateImage.IsDeleted)
                {
                    result += Environment.NewLine + Environment.NewLine + boundry + Environment.NewLine + ToMhtTemplateSection(backwardCompatible, templateImage, count);
                    result += Environment.NewLine + Environment.NewLine + boundry + Environment.NewLine + ToMhtImageSection(backwardCompatible, templateImage, count);
                    count++;
                }
            }
            result += Environment.NewLine + Environment.NewLine + boundry + "--";
            return result;
        }

        /// <summary>
        /// This variant uses the ToHtml layout and adds an image part for every template image,
        /// whether deleted or not. It has no XML, ID-record or template parts, so it is meant for
        /// display rather than import.
        /// </summary>
        public string ToMhtStringForPrinting()
        {
            string boundry = "----=_NextPart_VCIV";
            string result = ToMhtHeader(false, boundry);
            boundry = "--" + boundry;
            result += Environment.NewLine + Environment.NewLine + boundry + Environment.NewLine + ToHtml(true);
            int count = 0;
            foreach (TemplateImage templateImage in this.TemplateImageList)
            {
                result += Environment.NewLine + boundry + Environment.NewLine + ToMhtImageSection(false, templateImage, count);
                count++;
            }
            result += Environment.NewLine + Environment.NewLine + boundry + "--";
            return result;
        }

        /// <summary>
        /// Both header forms differ only in their identifying lines and date layout. The Subject is
        /// the last-first name.
        /// </summary>
        private string ToMhtHeader(bool backwardCompatible, string boundry)
        {
            if (backwardCompatible)
            {
                return "From: <Created by Visual Casino IV>\r\n" +
"Subject: " + ToFullName(true) + "\r\n" +
"Date: " + DateTime.Now.ToString("ddd mmm hh:nn:ss yyyy") + "\r\n" +
"MIME-Version: 1.0\r\n" +
"Content-Type: multipart/related;\r\n" +
"\ttype=\"text/html\";\r\n" +
"\tboundary=\"" + boundry + "\"\r\n" +
"X-MimeOLE: Produced By VCIV\r\n" +
"\r\n" +
"This is a multi-part message in MIME format.\r\n" +
"\r\n";
            }
            else
            {
                return "From: <Created by Visual Casino 8>\r\n" +
"Subject: " + ToFullName(true) + "\r\n" +
"Date: " + DateTime.Now.ToString("ddd mmm yyyy hh:nn:ss") + "\r\n" +
"MIME-Version: 1.0\r\n" +
"Content-Type: multipart/related;\r\n" +
"\ttype=\"text/html\";\r\n" +
"\tboundary=\"" + boundry + "\"\r\n" +
"X-MimeOLE: Produced By VCVI\r\n" +
"\r\n" +
"This is a multi-part message in MIME format.\r\n" +
"\r\n";
            }
        }

        /// <summary>
        /// The raw ID-record bytes are sent base64-encoded, with a checksum from
        /// Checksum.GetChecksum over the raw bytes. The result is empty when there is no ID record;
        /// null data is sent as an empty part.
        /// </summary>
        private string ToMhtIdRecord()
        {
            if (this.idRecordData == null)
            {
                return "";
            }
            byte[] dataBytes = new byte[0];
            if (this.idRecordData.Data != null)
            {
                dataBytes = this.idRecordData.Data;
            }
            string encodedData = System.Convert.ToBase64String(dataBytes);
            int checkSum = Checksum.GetChecksum(dataBytes);
            // The Encoded-Length header carries the length of the raw bytes, not of the base64
            // text.
            int decodedDataInt = dataBytes.Length;
            string result = "Content-Type: IDRecord\r\n" +
"Content-Transfer-Encoding: base64\r\n" +
"FRVersion: " + this.idRecordData.FRVersion + "\r\n" +
"TransactionID: " + this.idRecordData.TransactionId + "\r\n" +
"PersonID: " + this.idRecordData.PersonId + "\r\n" +
"DatabaseID: " + this.idRecordData.DatabaseId + "\r\n" +
"Encoded-Length: " + decodedDataInt.ToString() + "\r\n" +
"CRC: " + checkSum.ToString() + "\r\n" +
"\r\n" + encodedData;
            return result;
        }

        /// <summary>
        /// The template part carries the eye-centre coordinates to six decimals, the template id,
        /// rank, quality and the ID record's FRVersion (empty when there is no ID record).
        /// </summary>
        private string ToMhtTemplateSection(bool backwardCompatible, TemplateImage templateImage, int imageIndex)
        {
            string imageName = imageIndex.ToString();
            while (imageName.Length < 3)
            {
                imageName = "0" + imageName;
            }
            imageName = "file://FRTemplate." + imageName;
            string frVersion = "";
            if (idRecordData != null)
            {
                frVersion = idRecordData.FRVersion;
            }
            string result = "Content-Type: FRTemplate\r\n" +
"Content-Transfer-Encoding: base64\r\n" +
"Content-Location: " + imageName + "\r\n" +
"FRVersion: " + frVersion + "\r\n" +
"EyeRx: " + templateImage.RightEyeCenter.X.ToString("0.000000") + "\r\n" +
"EyeRy: " + templateImage.RightEyeCenter.Y.ToString("0.000000") + "\r\n" +
"EyeLx: " + templateImage.LeftEyeCenter.X.ToString("0.000000") + "\r\n" +
"EyeLy: " + templateImage.LeftEyeCenter.Y.ToString("0.000000") + "\r\n" +
"TemplateID: " + templateImage.TemplateId + "\r\n" +
"TemplateRank: " + templateImage.Rank + "\r\n" +
"Quality: " + templateImage.Quality.ToString();
            return result;
        }

        /// <summary>
        /// The image is re-encoded as JPEG and written as a base64 part with its length, 1-based
        /// number, title and checksum. The source is Bitmap or BioBitmap depending on
        /// IsolatedFace.useRenroniaImageRefs.
        /// </summary>
        private string ToMhtImageSection(bool backwardCompatible, TemplateImage image, int imageIndex)
        {
            bool streamNeedsClosing = false;
            System.IO.MemoryStream imgStream = null;
            try
            {
                if (Alravik.VisualCasino.SourceFoundationSDK8_4.IsolatedFace.useRenroniaImageRefs)
                {
                    using (Image mhtImg = image.Bitmap.GetImage())
                    {
                        imgStream = VideoCapture.Capture_ImageToStreamJpg.ImageToStreamJpg(mhtImg);
                    }
                }
                else
                {
                    using (Image mhtImg = image.BioBitmap.GetImage())
                    {
                        imgStream = VideoCapture.Capture_ImageToStreamJpg.ImageToStreamJpg(mhtImg);
                    }
                }
                // The flag is set only once the stream exists, so the finally block closes it only
                // when it was created.
                streamNeedsClosing = true;
                string imageName = imageIndex.ToString();
                while (imageName.Length < 2)
                {
                    imageName = "0" + imageName;
                }
                imageName = "file://JPG" + imageName + ".JPG";
                byte[] all = imgStream.ToArray();
                string encodedData = System.Convert.ToBase64String(all);
                int checkSum = Checksum.GetChecksum(all);
                int decodedDataInt = all.Length;
                string ImageTitle = "";
                if (image != null && !string.IsNullOrEmpty(image.ImageTitle))
                {
                    // Line breaks in the title are replaced with spaces, because a raw newline
                    // would end the header line and break the part.
                    ImageTitle = image.ImageTitle.Replace("\n", " ").Replace("\r", " ");
                }
                string result = "Content-Type: image/jpg\r\n" +
    "Content-Transfer-Encoding: base64\r\n" +
    "Content-Location: " + imageName + "\r\n" +
    "Encoded-Length: " + decodedDataInt.ToString() + "\r\n" +
    "ImageNumber: " + (imageIndex + 1).ToString() + "\r\n" +
    "ImageTitle: " + ImageTitle + "\r\n" +
    "CRC: " + checkSum.ToString() + "\r\n" + "\r\n" +
    encodedData;
                return result;
            }
            finally
            {
                if (streamNeedsClosing)
                {
                    imgStream.Close();
                }
            }
        }

        /// <summary>
        /// The HTML part is declared quoted-printable, so every literal "=" in the markup is
        /// written as "=3D". The body shows image thumbnails, names, profile, keywords, groups and
        /// record ids, with text fields HTML-encoded.
        /// </summary>
        private string ToMhtHtmlSection()
        {
            string result =
"Content-Type: text/html;\r\n" +
"\tcharset=\"utf-8\"\r\n" +
"Content-Transfer-Encoding: quoted-printable\r\n" +
"Content-Location: file://\r\n" +
"\r\n" +
"=EF=BB=BF<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\">\r\n" +
"<HTML><HEAD>\r\n" +
"  <TITLE>" + System.Web.HttpUtility.HtmlEncode(ToFullName(true)) + "</TITLE>" + Environment.NewLine +
"  <style TYPE=3D\"text/css\">" + Environment.NewLine +
"  <!--" + Environment.NewLine +
"" +
"    .sectiontable { align: center; margin: 0px; padding: 0px; border: 0px; border-spacing: 0px; border-collapse: collapse; width: 600px; }" + Environment.NewLine +
"    .sectionrow   { padding: 0px; border-top: 1px solid black; }" + Environment.NewLine +
"    .section      { padding: 0px; border-top: 1px solid black; font-family: Verdana, Arial, Helvetica, sans-serif; font-weight: 900; font-size: 15px; color: #606060; }" + Environment.NewLine +
"    .itemheading  { font-family: Verdana, Arial, Helvetica, sans-serif; font-weight: 400; font-size: 10px; color: #000000; width: 70px; }" + Environment.NewLine +
"    .item         { font-family: Verdana, Arial, Helvetica, sans-serif; font-weight: 900; font-size: 14px; color: #000000; }" + Environment.NewLine +
"    .primaryname  { font-family: Verdana, Arial, Helvetica, sans-serif; font-weight: 900; font-size: 20px; color: #000000; }" + Environment.NewLine +
"" +
"  -->" + Environment.NewLine +
"  </style>" + Environment.NewLine +
"</HEAD>" + Environment.NewLine +
"<BODY>" + Environment.NewLine;


            result += @"    <table>";
            int count = 0;
            foreach (TemplateImage image in this.TemplateImageList)
            {
                if (!image.IsDeleted)
                {
                    // Images are laid out three to a row, with a row opened at every multiple of
                    // three.
                    if ((count % 3) == 0)
                    {
                        result += "<TR>";
                    }
                    string imgaeNumber = count.ToString();
                    if (imgaeNumber.Length < 2)
                    {
                        imgaeNumber = "0" + imgaeNumber;
                    }
                    imgaeNumber = "file://JPG" + imgaeNumber + ".JPG";
                    result += "      <TD><IMG width=3D\"200\" src=3D\"" + imgaeNumber + "\"></TD>";
                    count++;
                    if ((count % 3) == 0)
                    {
                        result += "</TR>";
                    }
                }
            }
            // A last row that holds fewer than three images is closed here. For example, four
            // images give one full row and one row of a single image.
            if ((count % 3) != 0)
            {
                result += "</TR>";
            }
            result += "</table>" + 
"<br>" + Environment.NewLine +
"<table class=3D\"sectiontable\">" + Environment.NewLine +
"  <tr class=3D\"sectionrow\">" + Environment.NewLine +
"    <td class=3D\"section\" width=3D\"175\" valign=3D\"top\">Names</td>" + Environment.NewLine +
"    <td class=3D\"section\"><table>" + Environment.NewLine +
"      <tr><td class=3D\"itemheading\" align=3D\"right\">Primary: </td><td class=3d\"primaryname\">" + System.Web.HttpUtility.HtmlEncode(ToFullName(true)) + "</td></tr>" + Environment.NewLine +
"    </table></td>" + Environment.NewLine +
"  </tr>" + Environment.NewLine +
"  <tr class=3D\"sectionrow\">" + Environment.NewLine +
"    <td class=3D\"section\" width=3D\"175\" valign=3D\"top\">Profile</td>" + Environment.NewLine +
"    <td class=3D\"section\"><table>" + Environment.NewLine +
"      <tr><td class=3D\"itemheading\" align=3D\"right\">Race: </td><td class=3d\"item\">" + System.Web.HttpUtility.HtmlEncode(Race) + "</td></tr>" + Environment.NewLine +
"      <tr><td class=3D\"itemheading\" align=3D\"right\">Gender: </td><td class=3d\"item\">" + this.Gender.ToString() + "</td></tr>";
            // Each non-deleted entry in BirthDates gets its own DOB row in yyyy-MM-dd format; the
            // main DOB field is not listed.
            foreach (DateOfBirth birthDate in this.BirthDates)
            {
                if (!birthDate.IsDeleted)
                {
                    result +=
"<tr><td class=3D\"itemheading\" align=3D\"right\">DOB: </td><td class=3d\"item\">" + birthDate.BirthDate.ToString("yyyy-MM-dd") + "</td></tr>";
                }
            }
            result +=
"<tr><td class=3D\"itemheading\" align=3D\"right\">Hair Color: </td><td class=3d\"item\">" + System.Web.HttpUtility.HtmlEncode(HairColor) + "</td></tr>" + Environment.NewLine +
"      <tr><td class=3D\"itemheading\" align=3D\"right\">Eye Color: </td><td class=3d\"item\">" + System.Web.HttpUtility.HtmlEncode(EyeColor) + "</td></tr>" + Environment.NewLine +
"    </table></td>" + Environment.NewLine +
"  </tr>" + Environment.NewLine +
"  <tr class=3D\"sectionrow\">" + Environment.NewLine +
"    <td class=3D\"section\" width=3D\"175\" valign=3D\"top\">Keywords</td>" + Environment.NewLine +
"    <td class=3D\"section\">" + Environment.NewLine +
"    <table>";
            int count2 = 0;
            foreach (PersonKeyword keyword in this.Keywords)
            {
                if (!keyword.IsDeleted)
                {
                    count2++;
                    result +=
"<tr><td class=3D\"itemheading\" align=3D\"right\"> " + count2.ToString() + ". : </td><td class=3d\"item\">" + System.Web.HttpUtility.HtmlEncode(keyword.Keyword) + "</td></tr>";
                }
            }
            result += 
"</table></td>" + Environment.NewLine +
"  </tr>" + Environment.NewLine +
"  <tr class=3D\"sectionrow\">" + Environment.NewLine +
"    <td class=3D\"section\" width=3D\"175\" valign=3D\"top\">Groups/Associations</td>" + Environment.NewLine +
"    <td class=3D\"section\"><table>";
            int count3 = 0;
            foreach (PersonGroup group in this.Groups)
            {
                if (!group.IsDeleted)
                {
                    count3++;
                    result +=
"<tr><td class=3D\"itemheading\" align=3D\"right\"> " + count3.ToString() + ". : </td><td class=3d\"item\">" + System.Web.HttpUtility.HtmlEncode(group.GroupName) + "</td></tr>";
                }
            }
            result +=
"</table></td>" + Environment.NewLine +
"  </tr>" + Environment.NewLine +
"  <tr class=3D\"sectionrow\">" + Environment.NewLine +
"    <td class=3D\"section\" width=3D\"175\" valign=3D\"top\">Record</td>" + Environment.NewLine +
"    <td class=3D\"section\"><table>" + Environment.NewLine +
"      <tr><td class=3D\"itemheading\" align=3D\"right\">Created by Customer Code: </td><td class=3d\"item\">" + System.Web.HttpUtility.HtmlEncode(this.CreatedByCustomerCode) + "</td></tr>" + Environment.NewLine +
"      <tr><td class=3D\"itemheading\" align=3D\"right\">Created by Customer ID: </td><td class=3d\"item\">" + this.CreatedByCustomerId + "</td></tr>" + Environment.NewLine +
"      <tr><td class=3D\"itemheading\" align=3D\"right\">Person ID: </td><td class=3d\"item\">" + this.PersonId.ToString() + "</td></tr>" + Environment.NewLine +
"      <tr><td class=3D\"itemheading\" align=3D\"right\">Category<b>: </td><td class=3d\"item\">" + System.Web.HttpUtility.HtmlEncode(this.Category) + "</td></tr>" + Environment.NewLine +
"      <tr><td class=3D\"itemheading\" align=3D\"right\">Comment: </td><td class=3d\"item\">" + System.Web.HttpUtility.HtmlEncode(this.PhysicalComments) + "</td></tr>" + Environment.NewLine +
"    </table></td>" + Environment.NewLine +
"  </tr>" + Environment.NewLine +
"</table>" + Environment.NewLine +
"<br>" + Environment.NewLine +
"</BODY>" + Environment.NewLine +
"<HEAD>" + Environment.NewLine +
"  <META HTTP-EQUIV=3D\"Pragma\" CONTENT=3D\"no-cache\">" + Environment.NewLine +
"  <META HTTP-EQUIV=3D\"Expires\" CONTENT=3D\"-1\">" + Environment.NewLine +
"</HEAD>" + Environment.NewLine +
"</HTML>" + Environment.NewLine;
            return result;
        }

        /// <summary>
        /// The XML record from ToXml is embedded as a text/xml part. With backwardCompatible set it
        /// is first converted by MhtHelper.ToBackwardXmlString.
        /// </summary>
        private string ToMhtXmlSection(bool backwardCompatible)
        {
            System.Xml.XmlDocument doc = ToXml();
            string xmlResult = "Content-Type: text/xml\r\n" +
"PrivateCategory: TRUE\r\n\r\n";
            if (backwardCompatible)
            {
                xmlResult += MhtHelper.ToBackwardXmlString(doc.OuterXml);
            }
            else
            {
                xmlResult += doc.OuterXml;
            }
            return xmlResult;
        }

        /// <summary>
        /// This fills the person from MHT text parsed by SinEntity. Fields are set directly and
        /// children are appended, not replaced, so it is meant for a fresh object. Summaries are
        /// rebuilt at the end.
        /// </summary>
        public void SetPropertiesFromSinMht(System.Text.StringBuilder mhtString)
        {
            SinEntity entity = new SinEntity();
            SinChildren children = new SinChildren();
            System.Collections.Generic.List<Renronia.ImageRef> images = new System.Collections.Generic.List<Renronia.ImageRef>();
            System.Collections.Generic.List<string> titles = new System.Collections.Generic.List<string>();
            SinEntity.SetPropertiesFromMhtImageRef(entity, children, images, titles, mhtString);

            // The local flag firstName shadows the field of the same name, which is why the
            // assignments below use "this.". Only the first primary name fills the person; every
            // further primary name becomes an alias.
            bool firstName = false;
            foreach (IName name in children.PrimaryNames)
            {
                if (!firstName)
                {
                    this.firstName = name.First;
                    this.lastName = name.Last;
                    this.middleName = name.Middle;
                    firstName = true;
                }
                else
                {
                    Alias alias = new Alias();
                    alias.FirstName = name.First;
                    alias.MiddleName = name.Middle;
                    alias.LastName = name.Last;
                    this.Aliases.Add(alias);

                }
            }

            foreach (IName name in children.Aliases)
            {
                Alias alias = new Alias();
                alias.FirstName = name.First;
                alias.MiddleName = name.Middle;
                alias.LastName = name.Last;
                this.Aliases.Add(alias);
            }

            Race = entity.Race;
            try
            {
                // Gender text that does not name a PersonGender value falls back to None instead
                // of throwing.
                Gender = (PersonGender)System.Enum.Parse(typeof(PersonGender), entity.Gender);
            }
            catch
            {
                Gender = PersonGender.None;
            }
            EyeColor = entity.EyeColor;
            HairColor = entity.HairColor;

            int iresult = 0;
            // A height or weight that is not a whole number leaves 0, because TryParse sets its
            // out value to 0 on failure.
            Int32.TryParse(entity.Height, out iresult);
            Height = iresult;

            iresult = 0;
            Int32.TryParse(entity.Weight, out iresult);
            Weight = iresult;

            foreach (IDateValue dateOfBirth in children.DateOfBirths)
            {
                DateOfBirth DOB = new DateOfBirth();
                DOB.BirthDate = dateOfBirth.Value;
                this.BirthDates.Add(DOB);
            }

            Category = entity.Category;

            foreach (IValue keyword in children.Keywords)
            {
                PersonKeyword pKeyword = new PersonKeyword();
                pKeyword.Keyword = keyword.Value;
                Keywords.Add(pKeyword);
            }
           
            foreach (IValue group in children.Groups)
            {
                PersonGroup pGroup = new PersonGroup();
                pGroup.GroupName = group.Value;
                Groups.Add(pGroup);
            }

            PhysicalComments = entity.Comment;
            IsActive = true;
            IsCid = entity.IsCid;
            this.OriginalIsCid = this.isCid;
            Type = entity.PersonType;
            UpdateAliasSummary();
            UpdateDateOfBirthSummary();

            int index = 0;
            // The titles list must run in step with images, one title for each image. The template
            // keeps the reference returned by VC6ImageStore.AddRef, and the source reference is
            // then released.
            foreach (Renronia.ImageRef image in images)
            {
                TemplateImage templateImage = new TemplateImage();
                templateImage.ImageTitle = titles[index];
                ++index;
                templateImage.Bitmap = Alravik.VisualCasino.BL.VC6ImageStore.AddRef(image);
                this.TemplateImageList.Add(templateImage);
                Alravik.VisualCasino.BL.VC6ImageStore.RemoveRef(image);
            }
        }

        /// <summary>
        /// This fills result from MHT sections: the XML part gives the fields and children, and the
        /// images come either from a compatible ID record or are rebuilt from the JPEG parts.
        /// </summary>
        public static void SetPropertiesFromMht(System.Collections.Generic.List<System.Text.StringBuilder> sections, bool createImages, Person result)
        {
            SetPropertiesFromXml(MhtHelper.ToXml(sections), result);
            IdRecordData mhtRecordData = MhtHelper.GetRecordData(sections);
            bool forceCreateImages = false;
            if (mhtRecordData != null)
            {
                // Recognition data is reused only when its FRVersion is compatible. An
                // incompatible ID record is disposed at once and the images go through the rebuild
                // path.
                if (IdRecordData.IsCompatibleFRVersion(mhtRecordData.FRVersion))
                {
                    forceCreateImages = true;
                }
                else
                {
                    mhtRecordData.Dispose();
                }
            }
            if (forceCreateImages)
            {
                // Because ready-made recognition data is copied, the next save skips the
                // facial-recognition update. CommitChildren then re-enables it.
                result.suppressFacialRecognition = true;
                result.IdRecordData.PersonId = mhtRecordData.PersonId;
                result.IdRecordData.DatabaseId = mhtRecordData.DatabaseId;
                result.IdRecordData.FRVersion = mhtRecordData.FRVersion;
                result.IdRecordData.Data = mhtRecordData.Data;
                result.IdRecordData.TransactionId = mhtRecordData.TransactionId;
                result.IdRecordData.IsModified = true;
                mhtRecordData.Dispose();
                // The stored templates are taken as they are and marked modified, so the save
                // inserts them.
                List<TemplateImage> newTemplateImages = MhtHelper.GetTemplateImages(sections);
                for (int i = 0; i < newTemplateImages.Count; i++)
                {
                    TemplateImage tempTemplateImage = newTemplateImages[i];
                    tempTemplateImage.IsModified = true;
                    result.TemplateImageList.Add(tempTemplateImage);
                }

            }
            else
            {
                // Without compatible recognition data, each JPEG is run through IsolatedFace to
                // build a template. createImages false skips the images entirely.
                if (createImages)
                {
                    System.Collections.Generic.List<string> titles;
                    List<Renronia.ImageRef> imageList = MhtHelper.GetImageRefList(sections, out titles, 0);
                    int count = 0;
                    foreach (Renronia.ImageRef image in imageList)
                    {
                        string title = titles[count];
                        count++;
                        TemplateImage templateImage = new TemplateImage();
                        templateImage.ImageTitle = title;
                        using (IsolatedFace face = new IsolatedFace())
                        {
                            Image tempImage = image.GetImage();
                            try
                            {
                                bool success = face.InitTemplate(tempImage, true);
                                if (success)
                                {
                                    success = FacialRecognition.CreateTemplateImage(face, templateImage);
                                }
                                // When the face cannot be initialised or the template cannot be
                                // built, the template keeps only the original image, so the photo
                                // is not lost.
                                if (!success)
                                {
                                    templateImage.Bitmap = Alravik.VisualCasino.BL.VC6ImageStore.AddRef(face.OriginalImage);
                                }
                            }
                            finally
                            {
                                tempImage.Dispose();
                                // The decoded image is disposed and the MHT image reference
                                // released on every path, including when template creation throws.
                                Alravik.VisualCasino.BL.VC6ImageStore.RemoveRef(image);
                            }
                        }
                        templateImage.IsModified = true;
                        result.TemplateImageList.Add(templateImage);
                    }
                    imageList.Clear();
                }
            }
        }

        /// <summary>
        /// This follows the same steps as SetPropertiesFromMht, except that it first splits the raw
        /// MHT text into sections with MhtHelper.ToSections.
        /// </summary>
        public static void SetPropertiesFromMhtOld(System.Text.StringBuilder mhtString, bool createImages, Person result)
        {
            System.Collections.Generic.List<System.Text.StringBuilder> sections = MhtHelper.ToSections(mhtString);
            SetPropertiesFromXml(MhtHelper.ToXml(sections), result);
            IdRecordData mhtRecordData = MhtHelper.GetRecordData(sections);
            bool forceCreateImages = false;
            if (mhtRecordData != null)
            {
                if (IdRecordData.IsCompatibleFRVersion(mhtRecordData.FRVersion))
                {
                    forceCreateImages = true;
                }
                else
                {
                    mhtRecordData.Dispose();
                }
            }
            if (forceCreateImages)
            {
                result.suppressFacialRecognition = true;
                result.IdRecordData.PersonId = mhtRecordData.PersonId;
                result.IdRecordData.DatabaseId = mhtRecordData.DatabaseId;
                result.IdRecordData.FRVersion = mhtRecordData.FRVersion;
                result.IdRecordData.Data = mhtRecordData.Data;
                result.IdRecordData.TransactionId = mhtRecordData.TransactionId;
                result.IdRecordData.IsModified = true;
                mhtRecordData.Dispose();
                List<TemplateImage> newTemplateImages = MhtHelper.GetTemplateImages(sections);
                for (int i = 0; i < newTemplateImages.Count; i++)
                {
                    TemplateImage tempTemplateImage = newTemplateImages[i];
                    tempTemplateImage.IsModified = true;
                    result.TemplateImageList.Add(tempTemplateImage);
                }

            }
            else
            {
                if (createImages)
                {
                    System.Collections.Generic.List<string> titles;
                    List<Renronia.ImageRef> imageList = MhtHelper.GetImageRefList(sections, out titles, 0);
                    int count = 0;
                    foreach (Renronia.ImageRef image in imageList)
                    {
                        TemplateImage templateImage = new TemplateImage();
                        templateImage.ImageTitle = titles[count];
                        count++;
                        using (IsolatedFace face = new IsolatedFace())
                        {
                            Image tempImage = image.GetImage();
                            try
                            {
                                bool success = face.InitTemplate(tempImage, true);
                                if (success)
                                {
                                    success = FacialRecognition.CreateTemplateImage(face, templateImage);
                                }
                                if (!success)
                                {
                                    templateImage.Bitmap = Alravik.VisualCasino.BL.VC6ImageStore.AddRef(face.OriginalImage);
                                }
                            }
                            finally
                            {
                                tempImage.Dispose();
                                VC6ImageStore.RemoveRef(image);
                            }
                        }
                        templateImage.IsModified = true;
                        result.TemplateImageList.Add(templateImage);
                    }
                    imageList.Clear();
                }
            }
        }


        /// <summary>
        /// These instance wrappers fill this object and always build images.
        /// </summary>
        public void SetPropertiesFromMhtOld(System.Text.StringBuilder mhtString)
        {
            SetPropertiesFromMhtOld(mhtString, true, this);
        }
        public void SetPropertiesFromMht(System.Collections.Generic.List<System.Text.StringBuilder> sections)
        {
            SetPropertiesFromMht(sections, true, this);
        }        

        /// <summary>
        /// The whole file is read into memory and parsed through the older single-string path.
        /// </summary>
        public static Person CreateFromMht(string mhtFile, bool createImages)
        {
            string mhtString = System.IO.File.ReadAllText(mhtFile);
            return Person.CreateFromMhtStringOld(new System.Text.StringBuilder(mhtString), createImages);
        }

        public static Person CreateFromMhtStringOld(System.Text.StringBuilder mhtString, bool createImages)
        {
            Person result = new Person();
            SetPropertiesFromMhtOld(mhtString, createImages, result);
            return result;
        }

        public static Person CreateFromMhtString(System.Collections.Generic.List<System.Text.StringBuilder> sections, bool createImages)
        {
            Person result = new Person();
            SetPropertiesFromMht(sections, createImages, result);
            return result;
        }

        /// <summary>
        /// The record is exported as an &lt;entity&gt; document. The element names written here are
        /// the ones SetPropertiesFromXml reads back, so the two must change together.
        /// </summary>
        public System.Xml.XmlDocument ToXml()
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.LoadXml("<?xml version='1.0' encoding='ISO-8859-1'?><entity></entity>");

            //Name
            System.Xml.XmlElement primaryElement = xmlDoc.CreateElement("Primary");
            System.Xml.XmlElement last = xmlDoc.CreateElement("Last");
            System.Xml.XmlElement middle = xmlDoc.CreateElement("Middle");
            System.Xml.XmlElement first = xmlDoc.CreateElement("First");
            last.InnerText = this.LastName;
            middle.InnerText = this.MiddleName;
            first.InnerText = this.FirstName;
            xmlDoc.DocumentElement.AppendChild(primaryElement);
            primaryElement.AppendChild(last);
            primaryElement.AppendChild(middle);
            primaryElement.AppendChild(first);

            System.Xml.XmlElement entity = xmlDoc.CreateElement("PersonType");
            entity.InnerText = this.Type.ToString();
            xmlDoc.DocumentElement.AppendChild(entity);

            if (hasVC7Fields)
            {
                entity = xmlDoc.CreateElement("Suspect7Id");
                entity.InnerText = this.Suspect7Id;
                xmlDoc.DocumentElement.AppendChild(entity);

                entity = xmlDoc.CreateElement("Suspect7Source");
                entity.InnerText = this.Suspect7Source;
                xmlDoc.DocumentElement.AppendChild(entity);
            }

            // The element name comes from CIDCustomerCode, and the value is written with
            // bool.TrueString or FalseString so that bool.Parse can read it back.
            entity = xmlDoc.CreateElement(CIDCustomerCode);
            if (this.IsCid)
            {
                entity.InnerText = bool.TrueString;
            }
            else
            {
                entity.InnerText = bool.FalseString;
            }
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("IsTempBanned");
            if (this.isTempBanned)
            {
                entity.InnerText = bool.TrueString;
            }
            else
            {
                entity.InnerText = bool.FalseString;
            }
            xmlDoc.DocumentElement.AppendChild(entity);

            // Dates are written as Year, Month and Day child elements. DateTime.MinValue counts as
            // unset and is omitted.
            if (this.tempBannedDate > System.DateTime.MinValue)
            {


                entity = xmlDoc.CreateElement("TempBannedDate");
                System.Xml.XmlElement year = xmlDoc.CreateElement("Year");
                System.Xml.XmlElement month = xmlDoc.CreateElement("Month");
                System.Xml.XmlElement day = xmlDoc.CreateElement("Day");
                year.InnerText = this.tempBannedDate.Year.ToString();
                month.InnerText = this.tempBannedDate.Month.ToString();
                day.InnerText = this.tempBannedDate.Day.ToString();
                xmlDoc.DocumentElement.AppendChild(entity);
                entity.AppendChild(year);
                entity.AppendChild(month);
                entity.AppendChild(day);
            }

            if (this.lastModifiedDate > System.DateTime.MinValue)
            {
                entity = xmlDoc.CreateElement("LastUpdate");
                System.Xml.XmlElement year = xmlDoc.CreateElement("Year");
                System.Xml.XmlElement month = xmlDoc.CreateElement("Month");
                System.Xml.XmlElement day = xmlDoc.CreateElement("Day");
                year.InnerText = this.lastModifiedDate.Year.ToString();
                month.InnerText = this.lastModifiedDate.Month.ToString();
                day.InnerText = this.lastModifiedDate.Day.ToString();
                xmlDoc.DocumentElement.AppendChild(entity);
                entity.AppendChild(year);
                entity.AppendChild(month);
                entity.AppendChild(day);

                // LastUpdateFull keeps the time as well in an invariant "yyyy-MM-dd HH:mm:ss"
                // form. The importer prefers it over the date-only LastUpdate.
                entity = xmlDoc.CreateElement("LastUpdateFull");
                entity.InnerText = this.lastModifiedDate.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                xmlDoc.DocumentElement.AppendChild(entity);
            }

            entity = xmlDoc.CreateElement("IsPermanentlyBanned");
            if (this.isPermanentlyBanned)
            {
                entity.InnerText = bool.TrueString;
            }
            else
            {
                entity.InnerText = bool.FalseString;
            }
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("BanStatus");
            entity.InnerText = this.banStatus.ToString();
            xmlDoc.DocumentElement.AppendChild(entity);

            // This list collects the dates that are written as plain DOB elements when useNewDOB
            // is false.
            List<DateOfBirth> tempDOB = new List<DateOfBirth>();
            if (this.useNewDOB)
            {
                if (this.dob > System.DateTime.MinValue)
                {
                    entity = xmlDoc.CreateElement("ActualDOB");
                    System.Xml.XmlElement year = xmlDoc.CreateElement("Year");
                    System.Xml.XmlElement month = xmlDoc.CreateElement("Month");
                    System.Xml.XmlElement day = xmlDoc.CreateElement("Day");
                    year.InnerText = this.dob.Year.ToString();
                    month.InnerText = this.dob.Month.ToString();
                    day.InnerText = this.dob.Day.ToString();
                    xmlDoc.DocumentElement.AppendChild(entity);
                    entity.AppendChild(year);
                    entity.AppendChild(month);
                    entity.AppendChild(day);
                }
            }
            else
            {
                // In the older layout, the main DOB becomes an ordinary DOB entry instead of an
                // ActualDOB element.
                if (this.dob > DateTime.MinValue)
                {
                    tempDOB.Add(new DateOfBirth(dob));
                }
            }
            entity = xmlDoc.CreateElement("IsSelfExcluded");
            if (this.isSelfExcluded)
            {
                entity.InnerText = bool.TrueString;
            }
            else
            {
                entity.InnerText = bool.FalseString;
            }
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("IsActive");
            if (this.IsActive)
            {
                entity.InnerText = bool.TrueString;
            }
            else
            {
                entity.InnerText = bool.FalseString;
            }
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("Race");
            entity.InnerText = this.Race;
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("Gender");
            entity.InnerText = this.Gender.ToString();
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("HairColor");
            entity.InnerText = this.HairColor;
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("EyeColor");
            entity.InnerText = this.EyeColor;
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("AccountNumber");
            entity.InnerText = this.AccountNumber;
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("Street");
            entity.InnerText = this.Street;
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("City");
            entity.InnerText = this.City;
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("StateProvince");
            entity.InnerText = this.StateProvince;
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("Country");
            entity.InnerText = this.Country;
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("ZipPostalCode");
            entity.InnerText = this.ZipPostalCode;
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("Phone");
            entity.InnerText = this.Phone;
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("Email");
            entity.InnerText = this.Email;
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("LicenseNumber");
            entity.InnerText = this.LicenseNumber;
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("LicenseStateProvince");
            entity.InnerText = this.LicenseStateProvince;
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("LicenseCountry");
            entity.InnerText = this.LicenseCountry;
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("SSN");
            entity.InnerText = this.SSN;
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("Build");
            entity.InnerText = this.Build;
            xmlDoc.DocumentElement.AppendChild(entity);

            // Deleted aliases are skipped, and ranks are renumbered from 1 over the ones that are
            // written.
            int rank = 1;
            foreach (Alias a in this.Aliases)
            {
                if (!a.IsDeleted)
                {
                    System.Xml.XmlElement entityAlias = xmlDoc.CreateElement("Alias");
                    System.Xml.XmlElement aliasLast = xmlDoc.CreateElement("Last");
                    System.Xml.XmlElement aliasMiddle = xmlDoc.CreateElement("Middle");
                    System.Xml.XmlElement aliasFirst = xmlDoc.CreateElement("First");
                    System.Xml.XmlElement aliasRank = xmlDoc.CreateElement("Rank");
                    aliasLast.InnerText = a.LastName;
                    aliasMiddle.InnerText = a.MiddleName;
                    aliasFirst.InnerText = a.FirstName;
                    aliasRank.InnerText = rank.ToString();
                    rank++;
                    xmlDoc.DocumentElement.AppendChild(entityAlias);
                    entityAlias.AppendChild(aliasLast);
                    entityAlias.AppendChild(aliasMiddle);
                    entityAlias.AppendChild(aliasFirst);
                    entityAlias.AppendChild(aliasRank);
                    if (a.DOB > DateTime.MinValue)
                    {
                        // In the older layout, an alias's date of birth is also written as a plain
                        // DOB element, in addition to the AliasDOB nested under the alias.
                        if (!this.useNewDOB)
                        {
                            if (a.DOB > DateTime.MinValue)
                            {
                                tempDOB.Add(new DateOfBirth(a.DOB));
                            }
                        }

                        System.Xml.XmlElement aliasDOB = xmlDoc.CreateElement("AliasDOB");
                        System.Xml.XmlElement year = xmlDoc.CreateElement("Year");
                        System.Xml.XmlElement month = xmlDoc.CreateElement("Month");
                        System.Xml.XmlElement day = xmlDoc.CreateElement("Day");
                        year.InnerText = a.DOB.Year.ToString();
                        month.InnerText = a.DOB.Month.ToString();
                        day.InnerText = a.DOB.Day.ToString();
                        entityAlias.AppendChild(aliasDOB);
                        aliasDOB.AppendChild(year);
                        aliasDOB.AppendChild(month);
                        aliasDOB.AppendChild(day);
                    }
                }
            }

            foreach (PersonKeyword keyword in this.Keywords)
            {
                if (!keyword.IsDeleted)
                {
                    entity = xmlDoc.CreateElement("Keyword");
                    entity.InnerText = keyword.Keyword;
                    xmlDoc.DocumentElement.AppendChild(entity);
                }
            }

            foreach (PersonGroup group in this.Groups)
            {
                if (!group.IsDeleted)
                {
                    entity = xmlDoc.CreateElement("Group");
                    entity.InnerText = group.GroupName;
                    xmlDoc.DocumentElement.AppendChild(entity);
                }
            }

            entity = xmlDoc.CreateElement("CreatedByCustomerCode");
            entity.InnerText = this.CreatedByCustomerCode.ToString();
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("CreatedByCustomerID");
            entity.InnerText = this.CreatedByCustomerId.ToString();
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("PersonID");
            entity.InnerText = this.PersonId.ToString();
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("Comment");
            entity.InnerText = this.PhysicalComments;
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("Category");
            entity.InnerText = this.Category;
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("Height");
            entity.InnerText = this.Height.ToString();
            xmlDoc.DocumentElement.AppendChild(entity);

            entity = xmlDoc.CreateElement("Weight");
            entity.InnerText = this.Weight.ToString();
            xmlDoc.DocumentElement.AppendChild(entity);

            // The collected older-layout dates come before the entries from BirthDates. The
            // importer's duplicate removal keeps the first copy of any repeated date.
            if (!this.useNewDOB)
            {
                foreach (DateOfBirth birthdate in tempDOB)
                {
                    if (!birthdate.IsDeleted)
                    {
                        System.Xml.XmlElement entityDOB = xmlDoc.CreateElement("DOB");
                        System.Xml.XmlElement year = xmlDoc.CreateElement("Year");
                        System.Xml.XmlElement month = xmlDoc.CreateElement("Month");
                        System.Xml.XmlElement day = xmlDoc.CreateElement("Day");
                        year.InnerText = birthdate.BirthDate.Year.ToString();
                        month.InnerText = birthdate.BirthDate.Month.ToString();
                        day.InnerText = birthdate.BirthDate.Day.ToString();
                        xmlDoc.DocumentElement.AppendChild(entityDOB);
                        entityDOB.AppendChild(year);
                        entityDOB.AppendChild(month);
                        entityDOB.AppendChild(day);
                    }
                }
            }
            foreach (DateOfBirth birthdate in this.BirthDates)
            {
                if (!birthdate.IsDeleted)
                {
                    System.Xml.XmlElement entityDOB = xmlDoc.CreateElement("DOB");
                    System.Xml.XmlElement year = xmlDoc.CreateElement("Year");
                    System.Xml.XmlElement month = xmlDoc.CreateElement("Month");
                    System.Xml.XmlElement day = xmlDoc.CreateElement("Day");
                    year.InnerText = birthdate.BirthDate.Year.ToString();
                    month.InnerText = birthdate.BirthDate.Month.ToString();
                    day.InnerText = birthdate.BirthDate.Day.ToString();
                    xmlDoc.DocumentElement.AppendChild(entityDOB);
                    entityDOB.AppendChild(year);
                    entityDOB.AppendChild(month);
                    entityDOB.AppendChild(day);
                }
            }

            return xmlDoc;
        }

        /// <summary>
        /// This fills result from an exported or MHT XML document. Missing elements get defaults,
        /// so older files still load. Aliases, keywords, dates of birth and groups are appended to
        /// the existing lists, with duplicates removed afterwards.
        /// </summary>
        public static void SetPropertiesFromXml(System.Xml.XmlDocument doc, Person result)
        {
            string sResult;
            int iresult;

            if (XmlUtils.GetNodeText(doc, "//PersonType", out sResult))
            {
                result.Type = PersonEnums.GetPersonType(sResult);
            }
            else
            {
                // A document without PersonType is imported as a Suspect.
                result.Type = PersonType.Suspect;
            }

            if (XmlUtils.GetNodeText(doc, "//PersonID", out iresult))
            {
                result.PersonId = iresult;
            }
            if (XmlUtils.GetNodeText(doc, "//CreatedByCustomerCode", out sResult))
            {
                result.CreatedByCustomerCode = sResult;
            }
            else
            {
                // When the creator is missing, the PersonId range decides it: 1 to 14999 counts as
                // CID. For example, PersonID 1200 gives code "CID" and customer id 1, while
                // PersonID 20000 gives the local code and id.
                if (result.PersonId > 0 && result.PersonId < 15000)
                {
                    result.CreatedByCustomerCode = Person.CIDCustomerCode;
                }
                else
                {
                    result.CreatedByCustomerCode = Person.LocalCustomerCode;
                    
                }
            }
            if (XmlUtils.GetNodeText(doc, "//CreatedByCustomerID", out iresult))
            {
                result.CreatedByCustomerId = iresult;
            }
            else
            {
                if (result.PersonId > 0 && result.PersonId < 15000)
                {
                    result.CreatedByCustomerId = Person.CIDCustomerId;
                }
                else
                {
                    result.CreatedByCustomerId = Person.LocalCustomerId;
                }
            }
            if (XmlUtils.GetNodeText(doc, "//CID", out sResult))
            {
                // bool.Parse accepts only "True" or "False" (in any case) after trimming; any
                // other text throws and stops the import.
                result.IsCid = bool.Parse(sResult.Trim());
            }
            else
            {
                // Without a CID element, an id in the CID range marks the record as CID. Otherwise
                // IsCid keeps its current value.
                if (result.PersonId > 0 && result.PersonId < 15000)
                {
                    result.IsCid = true;
                }
            }
            // The imported CID flag becomes the baseline, so BeforeSave does not draw a new id
            // just because of the import.
            result.OriginalIsCid = result.IsCid;

            if (XmlUtils.GetNodeText(doc, "//IsTempBanned", out sResult))
            {
                result.IsTempBanned = bool.Parse(sResult.Trim());
            }
            else
            {
                result.IsTempBanned = false;
            }
            System.Xml.XmlNode TempBannedDateXmlNode = doc.SelectSingleNode("//TempBannedDate");
            if (TempBannedDateXmlNode != null)
            {
                int Year;
                XmlUtils.GetNodeText(TempBannedDateXmlNode, "Year", out Year);
                int Month;
                XmlUtils.GetNodeText(TempBannedDateXmlNode, "Month", out Month);
                int Day;
                XmlUtils.GetNodeText(TempBannedDateXmlNode, "Day", out Day);
                DateOfBirth birthdate = new DateOfBirth();
                result.TempBannedDate = new DateTime(Year, Month, Day);
            }
            else
            {
                result.TempBannedDate = System.DateTime.MinValue;
            }

            // The full timestamp is preferred. The older LastUpdate gives the date at midnight.
            // Either one clears resetLastModifiedDate so that the save keeps it; if neither is
            // present, the save stamps the server time.
            System.Xml.XmlNode lastUpdateNode = doc.SelectSingleNode("//LastUpdateFull");
            if (lastUpdateNode == null)
            {
                System.Xml.XmlNode LastModifiedDateXmlNode = doc.SelectSingleNode("//LastUpdate");
                if (LastModifiedDateXmlNode != null)
                {
                    int Year;
                    XmlUtils.GetNodeText(LastModifiedDateXmlNode, "Year", out Year);
                    int Month;
                    XmlUtils.GetNodeText(LastModifiedDateXmlNode, "Month", out Month);
                    int Day;
                    XmlUtils.GetNodeText(LastModifiedDateXmlNode, "Day", out Day);
                    result.lastModifiedDate = new DateTime(Year, Month, Day);
                    result.resetLastModifiedDate = false;
                }
                else
                {
                    result.resetLastModifiedDate = true;
                }
            }
            else
            {
                string dateString = lastUpdateNode.InnerText;
                System.IFormatProvider culture = new System.Globalization.CultureInfo("en-US", true);
                // The format must match exactly what ToXml writes, apart from surrounding white
                // space, or ParseExact throws.
                DateTime LastModifiedDate = DateTime.ParseExact(dateString, "yyyy-MM-dd HH:mm:ss", culture, System.Globalization.DateTimeStyles.AllowWhiteSpaces);
                result.lastModifiedDate = LastModifiedDate;
                result.resetLastModifiedDate = false;
            }
            if (XmlUtils.GetNodeText(doc, "//IsPermanentlyBanned", out sResult))
            {
                result.IsPermanentlyBanned = bool.Parse(sResult.Trim());
            }
            else
            {
                result.IsPermanentlyBanned = false;
            }
            // An explicit BanStatus wins. Otherwise it is derived from the flags, with permanent
            // before temporary.
            if (XmlUtils.GetNodeText(doc, "//BanStatus", out sResult))
            {
                result.BanStatus = PersonEnums.GetBanStatus(sResult.Trim());
            }
            else if (result.IsPermanentlyBanned)
            {
                result.BanStatus = BanStatus.PermanentlyBanned;
            }
            else if (result.IsTempBanned)
            {
                result.BanStatus = BanStatus.TempBanned;
            }
            else
            {
                result.BanStatus = BanStatus.NotBanned;
            }
            System.Xml.XmlNode actualDOBNode = doc.SelectSingleNode("//ActualDOB");
            if (actualDOBNode != null)
            {
                int Year;
                XmlUtils.GetNodeText(actualDOBNode, "Year", out Year);
                int Month;
                XmlUtils.GetNodeText(actualDOBNode, "Month", out Month);
                int Day;
                XmlUtils.GetNodeText(actualDOBNode, "Day", out Day);
                result.dob = new DateTime(Year, Month, Day);
            }
            else
            {
                result.dob = System.DateTime.MinValue;
            }
            if (XmlUtils.GetNodeText(doc, "//IsSelfExcluded", out sResult))
            {
                result.IsSelfExcluded = bool.Parse(sResult.Trim());
            }
            else
            {
                result.IsSelfExcluded = false;
            }
            // Imported records always become public, since clearance groups are not carried in the
            // XML.
            result.IsPublicClearance = true;
            if (XmlUtils.GetNodeText(doc, "//IsActive", out sResult))
            {
                result.IsActive = bool.Parse(sResult.Trim());
            }
            else
            {
                result.IsActive = true;
            }
            // The names and gender are reset first, so any part missing from the document ends up
            // empty or None rather than keeping an old value.
            result.LastName = "";
            result.MiddleName = "";
            result.FirstName = "";
            result.Gender = PersonGender.None;

            if (XmlUtils.GetNodeText(doc, "//Primary/Last", out sResult))
            {
                result.LastName = sResult;
            }
            if (XmlUtils.GetNodeText(doc, "//Primary/Middle", out sResult))
            {
                result.MiddleName = sResult;
            }
            if (XmlUtils.GetNodeText(doc, "//Primary/First", out sResult))
            {
                result.FirstName = sResult;
            }
            if (XmlUtils.GetNodeText(doc, "//Race", out sResult))
            {
                result.Race = sResult;
            }
            if (XmlUtils.GetNodeText(doc, "//Comment", out sResult))
            {
                result.PhysicalComments = sResult;
            }
            if (XmlUtils.GetNodeText(doc, "//Category", out sResult))
            {
                result.Category = sResult;
            }
            if (XmlUtils.GetNodeText(doc, "//HairColor", out sResult))
            {
                result.HairColor = sResult;
            }
            if (XmlUtils.GetNodeText(doc, "//EyeColor", out sResult))
            {
                result.EyeColor = sResult;
            }
            if (hasVC7Fields)
            {
                if (XmlUtils.GetNodeText(doc, "//Suspect7Id", out sResult))
                {
                    result.Suspect7Id = sResult;
                }
                if (XmlUtils.GetNodeText(doc, "//Suspect7Source", out sResult))
                {
                    result.Suspect7Source = sResult;
                }
            }
            if (XmlUtils.GetNodeText(doc, "//Height", out iresult))
            {
                result.Height = iresult;
            }
            if (XmlUtils.GetNodeText(doc, "//Weight", out iresult))
            {
                result.Weight = iresult;
            }
            if (XmlUtils.GetNodeText(doc, "//AccountNumber", out sResult))
            {
                result.AccountNumber = sResult;
            }
            if (XmlUtils.GetNodeText(doc, "//Street", out sResult))
            {
                result.Street = sResult;
            }
            if (XmlUtils.GetNodeText(doc, "//City", out sResult))
            {
                result.City = sResult;
            }
            if (XmlUtils.GetNodeText(doc, "//StateProvince", out sResult))
            {
                result.StateProvince = sResult;
            }
            if (XmlUtils.GetNodeText(doc, "//Country", out sResult))
            {
                result.Country = sResult;
            }
            if (XmlUtils.GetNodeText(doc, "//ZipPostalCode", out sResult))
            {
                result.ZipPostalCode = sResult;
            }
            if (XmlUtils.GetNodeText(doc, "//Phone", out sResult))
            {
                result.Phone = sResult;
            }
            if (XmlUtils.GetNodeText(doc, "//Email", out sResult))
            {
                result.Email = sResult;
            }
            if (XmlUtils.GetNodeText(doc, "//LicenseNumber", out sResult))
            {
                result.LicenseNumber = sResult;
            }
            if (XmlUtils.GetNodeText(doc, "//LicenseStateProvince", out sResult))
            {
                result.LicenseStateProvince = sResult;
            }
            if (XmlUtils.GetNodeText(doc, "//LicenseCountry", out sResult))
            {
                result.LicenseCountry = sResult;
            }
            if (XmlUtils.GetNodeText(doc, "//SSN", out sResult))
            {
                result.SSN = sResult;
            }
            if (XmlUtils.GetNodeText(doc, "//Build", out sResult))
            {
                result.Build = sResult;
            }
            // A gender that cannot be parsed becomes None instead of failing the import.
            try
            {
                if (XmlUtils.GetNodeText(doc, "//Gender", out sResult))
                {
                    result.Gender = (PersonGender)Enum.Parse(typeof(PersonGender), sResult);
                }
            }
            catch
            {
                result.Gender = PersonGender.None;
            }

            // Each Alias element gives one alias, with its name parts, rank and optional AliasDOB.
            // The "//Alias" search finds them anywhere in the document.
            foreach (System.Xml.XmlNode aliasNode in doc.SelectNodes("//Alias"))
            {
                Alias alias = new Alias();
                if (XmlUtils.GetNodeText(aliasNode, "Last", out sResult))
                {
                    alias.LastName = sResult;
                }
                if (XmlUtils.GetNodeText(aliasNode, "Middle", out sResult))
                {
                    alias.MiddleName = sResult;
                }
                if (XmlUtils.GetNodeText(aliasNode, "First", out sResult))
                {
                    alias.FirstName = sResult;
                }
                if (XmlUtils.GetNodeText(aliasNode, "Rank", out sResult))
                {
                    alias.Rank = int.Parse(sResult);
                }
                System.Xml.XmlNode aliasDOBNode = aliasNode.SelectSingleNode("AliasDOB");
                if (aliasDOBNode != null)
                {
                    int Year;
                    XmlUtils.GetNodeText(aliasDOBNode, "Year", out Year);
                    int Month;
                    XmlUtils.GetNodeText(aliasDOBNode, "Month", out Month);
                    int Day;
                    XmlUtils.GetNodeText(aliasDOBNode, "Day", out Day);
                    alias.DOB = new DateTime(Year, Month, Day);
                }
                else
                {
                    alias.DOB = System.DateTime.MinValue;
                }
                result.Aliases.Add(alias);
            }

            // Duplicates are removed before the summary is built, so a repeated alias is listed
            // only once.
            result.FixDuplicateAliasesForXml();

            result.UpdateAliasSummary();

            foreach (System.Xml.XmlNode keywordNode in doc.SelectNodes("//Keyword"))
            {
                if (XmlUtils.GetNodeText(keywordNode, out sResult))
                {
                    PersonKeyword keyword = new PersonKeyword();
                    keyword.Keyword = sResult;
                    result.Keywords.Add(keyword);
                }
            }

            result.FixDuplicateKeywordsForXml();

            // XPath matches whole element names, so "//DOB" finds only DOB elements, not ActualDOB
            // or AliasDOB.
            foreach (System.Xml.XmlNode DOBNode in doc.SelectNodes("//DOB"))
            {
                int Year;
                XmlUtils.GetNodeText(DOBNode, "Year", out Year);
                int Month;
                XmlUtils.GetNodeText(DOBNode, "Month", out Month);
                int Day;
                XmlUtils.GetNodeText(DOBNode, "Day", out Day);
                DateOfBirth birthdate = new DateOfBirth();
                birthdate.BirthDate = new DateTime(Year, Month, Day);
                result.BirthDates.Add(birthdate);
            }

            // Repeated dates, such as an older-layout main DOB that also appears in BirthDates,
            // are reduced to one before the summary is rebuilt.
            result.FixDuplicateBirthdatesForXml();

            result.UpdateDateOfBirthSummary();

            // Group names come from each element's inner text; unlike keywords, an empty Group
            // element is not skipped.
            foreach (System.Xml.XmlNode groupNode in doc.SelectNodes("//Group"))
            {
                PersonGroup group = new PersonGroup();
                group.GroupName = groupNode.InnerText;
                result.Groups.Add(group);                
            }

            result.FixDuplicateGroupsForXml();
        }

        public static Person CreateFromXml(System.Xml.XmlDocument doc)
        {
            Person result = new Person();
            SetPropertiesFromXml(doc, result);
            return result;
        }


        /// <summary>
        /// This reconciles the imported aliases with the ones stored for this RecordID (the loop
        /// variable aliasFromXml holds a stored alias). An imported alias with the same name, DOB
        /// and rank takes over the stored RecordID and is marked unmodified and in the database, so
        /// saving does not insert it again. A stored alias with no match is appended as deleted, so
        /// the save removes it.
        /// </summary>
        public void FixDuplicateAliases(DbConnection connection, DbTransaction trans)
        {
            List<Alias> aliases = Alias.FetchAliasesByGuid(connection, trans, this.RecordID);
            List<Alias> notInMhtAliases = new List<Alias>();

            foreach (Alias aliasFromXml in aliases)
            {
                bool aliasIsMissing = true;
                foreach (Alias aliasFromMht in this.Aliases)
                {
                    // Aliases are compared on one key, case-insensitively: trimmed first, middle
                    // and last names, then the DOB text and the rank.
                    string aliasFromMhtCompare = aliasFromMht.FirstName.Trim() +
                        aliasFromMht.MiddleName.Trim() +
                        aliasFromMht.LastName.Trim() +
                        aliasFromMht.DOB.ToString() +
                        aliasFromMht.Rank.ToString();
                    string aliasFromXmlCompare = aliasFromXml.FirstName.Trim() +
                        aliasFromXml.MiddleName.Trim() +
                        aliasFromXml.LastName.Trim() +
                        aliasFromXml.DOB.ToString() +
                        aliasFromXml.Rank.ToString();
                    if (aliasFromMhtCompare.Equals(aliasFromXmlCompare, StringComparison.OrdinalIgnoreCase))
                    {
                        aliasFromMht.RecordID = aliasFromXml.RecordID;
                        aliasFromMht.IsModified = false;
                        aliasFromMht.InDatabase = true;
                        aliasIsMissing = false;
                    }
                }
                if (aliasIsMissing)
                {
                    notInMhtAliases.Add(aliasFromXml);
                }
            }

            foreach (Alias alias in notInMhtAliases)
            {
                alias.IsDeleted = true;
                this.Aliases.Add(alias);
            }

            this.UpdateAliasSummary();
        }

        /// <summary>
        /// This removes later copies of an alias with the same key, keeping the first. For example,
        /// A, A, A queues the second copy twice and the third once; the second Remove of the same
        /// object finds nothing, so one A remains.
        /// </summary>
        public void FixDuplicateAliasesForXml()
        {
            List<Alias> duplicateAliases = new List<Alias>();
            for (int i = 0; i < this.Aliases.Count; i++)
            {
                Alias leftAlias = this.Aliases[i];
                for (int j = i + 1; j < this.Aliases.Count; j++)
                {
                    Alias rightAlias = this.Aliases[j];
                    string aliasRightCompare = rightAlias.FirstName.Trim() +
                        rightAlias.MiddleName.Trim() +
                        rightAlias.LastName.Trim() +
                        rightAlias.DOB.ToString() +
                        rightAlias.Rank.ToString();
                    string aliasLeftCompare = leftAlias.FirstName.Trim() +
                        leftAlias.MiddleName.Trim() +
                        leftAlias.LastName.Trim() +
                        leftAlias.DOB.ToString() +
                        leftAlias.Rank.ToString();
                    if (aliasRightCompare.Equals(aliasLeftCompare, StringComparison.OrdinalIgnoreCase))
                    {
                        duplicateAliases.Add(rightAlias);
                    }
                }
            }
            foreach (Alias alias in duplicateAliases)
            {
                this.Aliases.Remove(alias);
            }
        }

        /// <summary>
        /// Dates of birth are reconciled with the stored ones for this RecordID in the same way as
        /// aliases, with the DOB text as the whole key. The summary is then rebuilt so that it
        /// covers only live dates.
        /// </summary>
        public void FixDuplicateBirthdates(DbConnection connection, DbTransaction trans)
        {
            List<DateOfBirth> dates = DateOfBirth.FetchDatesOfBirthByGuid(connection, trans, this.RecordID);
            List<DateOfBirth> notInMhtDates = new List<DateOfBirth>();

            foreach (DateOfBirth dateFromXml in dates)
            {
                bool dateIsMissing = true;
                foreach (DateOfBirth dateFromMht in this.BirthDates)
                {
                    string birthdateFromMhtCompare = dateFromMht.BirthDate.ToString();
                    string birthdateFromXmlCompare = dateFromXml.BirthDate.ToString();
                    if (birthdateFromMhtCompare.Equals(birthdateFromXmlCompare, StringComparison.OrdinalIgnoreCase))
                    {
                        dateFromMht.RecordID = dateFromXml.RecordID;
                        dateFromMht.IsModified = false;
                        dateFromMht.InDatabase = true;
                        dateIsMissing = false;
                    }
                }
                if (dateIsMissing)
                {
                    notInMhtDates.Add(dateFromXml);
                }
            }

            foreach (DateOfBirth date in notInMhtDates)
            {
                date.IsDeleted = true;
                this.BirthDates.Add(date);
            }

            this.UpdateDateOfBirthSummary();
        }

        /// <summary>
        /// This keeps the first of any dates whose text is equal and drops the later copies.
        /// </summary>
        public void FixDuplicateBirthdatesForXml()
        {
            List<DateOfBirth> duplicateDates = new List<DateOfBirth>();
            for (int i = 0; i < this.BirthDates.Count; i++)
            {
                DateOfBirth leftDob = this.BirthDates[i];
                for (int j = i + 1; j < this.BirthDates.Count; j++)
                {
                    DateOfBirth rightDob = this.BirthDates[j];
                    string dobRightCompare = rightDob.BirthDate.ToString();
                    string dobLeftCompare = leftDob.BirthDate.ToString();
                    if (dobRightCompare.Equals(dobLeftCompare, StringComparison.OrdinalIgnoreCase))
                    {
                        duplicateDates.Add(rightDob);
                    }
                }
            }
            foreach (DateOfBirth dob in duplicateDates)
            {
                this.BirthDates.Remove(dob);
            }
        }

        /// <summary>
        /// Keywords are reconciled with the stored ones on their trimmed text, compared
        /// case-insensitively. Matches adopt the stored RecordID, and stored keywords with no match
        /// are appended as deleted.
        /// </summary>
        public void FixDuplicateKeywords(DbConnection connection, DbTransaction trans)
        {
            List<PersonKeyword> keywords = PersonKeyword.FetchPersonKeywordsForPerson(connection, trans, this.RecordID);
            List<PersonKeyword> notInMhtKeywords = new List<PersonKeyword>();

            foreach (PersonKeyword keywordFromXml in keywords)
            {
                bool keywordIsMissing = true;
                foreach (PersonKeyword keywordFromMht in this.Keywords)
                {
                    string keywordFromMhtCompare = keywordFromMht.Keyword.Trim();
                    string keywordFromXmlCompare = keywordFromXml.Keyword.Trim();
                    if (keywordFromMhtCompare.Equals(keywordFromXmlCompare, StringComparison.OrdinalIgnoreCase))
                    {
                        keywordFromMht.RecordID = keywordFromXml.RecordID;
                        keywordFromMht.IsModified = false;
                        keywordFromMht.InDatabase = true;
                        keywordIsMissing = false;
                    }
                }
                if (keywordIsMissing)
                {
                    notInMhtKeywords.Add(keywordFromXml);
                }
            }

            foreach (PersonKeyword keyword in notInMhtKeywords)
            {
                keyword.IsDeleted = true;
                this.Keywords.Add(keyword);
            }
        }

        /// <summary>
        /// This keeps the first of any keywords that are equal after trimming, ignoring case.
        /// </summary>
        public void FixDuplicateKeywordsForXml()
        {
            List<PersonKeyword> duplicateKeyWords = new List<PersonKeyword>();
            for (int i = 0; i < this.Keywords.Count; i++)
            {
                PersonKeyword leftKeyword = this.Keywords[i];
                for (int j = i + 1; j < this.Keywords.Count; j++)
                {
                    PersonKeyword rightKeyword = this.Keywords[j];
                    string keywordRightCompare = rightKeyword.Keyword.Trim();
                    string keywordLeftCompare = leftKeyword.Keyword.Trim();
                    if (keywordRightCompare.Equals(keywordLeftCompare, StringComparison.OrdinalIgnoreCase))
                    {
                        duplicateKeyWords.Add(rightKeyword);
                    }
                }
            }
            foreach (PersonKeyword keyword in duplicateKeyWords)
            {
                this.Keywords.Remove(keyword);
            }
        }

        /// <summary>
        /// Groups are reconciled with the stored ones on the trimmed GroupName, in the same way as
        /// keywords.
        /// </summary>
        public void FixDuplicateGroups(DbConnection connection, DbTransaction trans)
        {
            List<PersonGroup> groups = PersonGroup.FetchPersonGroupsForPerson(connection, trans, this.RecordID);
            List<PersonGroup> notInMhtGroups = new List<PersonGroup>();

            foreach (PersonGroup groupFromXml in groups)
            {
                bool groupIsMissing = true;
                foreach (PersonGroup groupFromMht in this.Groups)
                {
                    string groupFromMhtCompare = groupFromMht.GroupName.Trim();
                    string groupFromXmlCompare = groupFromXml.GroupName.Trim();
                    if (groupFromMhtCompare.Equals(groupFromXmlCompare, StringComparison.OrdinalIgnoreCase))
                    {
                        groupFromMht.RecordID = groupFromXml.RecordID;
                        groupFromMht.IsModified = false;
                        groupFromMht.InDatabase = true;
                        groupIsMissing = false;
                    }
                }
                if (groupIsMissing)
                {
                    notInMhtGroups.Add(groupFromXml);
                }
            }

            foreach (PersonGroup group in notInMhtGroups)
            {
                group.IsDeleted = true;
                this.Groups.Add(group);
            }
        }

        /// <summary>
        /// Duplicates here are detected on the trimmed Value rather than GroupName, keeping the
        /// first of each.
        /// </summary>
        public void FixDuplicateGroupsForXml()
        {
            List<PersonGroup> duplicateGroups = new List<PersonGroup>();
            for (int i = 0; i < this.Groups.Count; i++)
            {
                PersonGroup leftGroup = this.Groups[i];
                for (int j = i + 1; j < this.Groups.Count; j++)
                {
                    PersonGroup rightGroup = this.Groups[j];
                    string groupRightCompare = rightGroup.Value.Trim();
                    string groupLeftCompare = leftGroup.Value.Trim();
                    if (groupRightCompare.Equals(groupLeftCompare, StringComparison.OrdinalIgnoreCase))
                    {
                        duplicateGroups.Add(rightGroup);
                    }
                }
            }
            foreach (PersonGroup group in duplicateGroups)
            {
                this.Groups.Remove(group);
            }
        }

        /// <summary>
        /// This renders the person as a standalone HTML page with general, contact, alias and
        /// date-of-birth sections, HTML-encoding the text fields. With forMht set, it adds the
        /// image table and wraps the page as a quoted-printable MIME part for
        /// ToMhtStringForPrinting.
        /// </summary>
        public string ToHtml(bool forMht)
        {
            string html = @"<html>
                <head>
                </head>
                <body>
                <h1 style='font: 14pt arial;background-color: black; color: white;font-weight: bold;'>" +
                System.Web.HttpUtility.HtmlEncode(PersonEnums.PersonTypeToName(type) + " - " + this.GetDisplayName()) +
                "</h1>";
            if (forMht)
            {
                html += "<table>";
                int count = 0;
                foreach (TemplateImage image in this.TemplateImageList)
                {
                    if (!image.IsDeleted)
                    {
                        if ((count % 3) == 0)
                        {
                            html += "<TR>";
                        }
                        string imgaeNumber = count.ToString();
                        if (imgaeNumber.Length < 2)
                        {
                            imgaeNumber = "0" + imgaeNumber;
                        }
                        imgaeNumber = "file://JPG" + imgaeNumber + ".JPG";
                        html += "      <TD><IMG width=\"200\" src=\"" + imgaeNumber + "\"></TD>";
                        count++;
                        if ((count % 3) == 0)
                        {
                            html += "</TR>";
                        }
                    }
                }
                if ((count % 3) != 0)
                {
                    html += "</TR>";
                }
                html += "</table>";
            }
            html += @"
                <h2 style='font: 14pt arial;font-weight: bold;border-bottom: 1px solid black;'>General</h2>
                <table style='font: 12pt arial;width: 100%;'>
                    <tr>";
            // Employees show their employee number in this cell; every other type shows the
            // account number.
            if (this.Type.Equals(PersonType.Employee))
            {
                html += @"<td style='font-weight: bold;'>Employee No.:</td>
                                <td>" + System.Web.HttpUtility.HtmlEncode(this.EmployeeNumber) + "</td>";
            }
            else
            {
                html += @"<td style='font-weight: bold;'>Account No.:</td>
                                <td>" + System.Web.HttpUtility.HtmlEncode(this.AccountNumber) + "</td>";
            }
            html += @"<td style='font-weight: bold;'>Type:</td>
                                <td>" + System.Web.HttpUtility.HtmlEncode(PersonEnums.PersonTypeToName(this.Type)) + @"</td>
                    </tr>
                    <tr>
                        <td style='font-weight: bold;'>First Name:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(this.FirstName) + @"</td>
                        <td style='font-weight: bold;'>Race:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(this.Race) + @"</td>
                    </tr>
                    <tr>
                        <td style='font-weight: bold;'>Middle Name:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(this.MiddleName) + @"</td>
                        <td style='font-weight: bold;'>Gender:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(PersonEnums.PersonGenderToName(this.Gender)) + @"</td>
                    </tr>
                    <tr>
                        <td style='font-weight: bold;'>Last Name:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(this.LastName) + @"</td>
                        <td style='font-weight: bold;'>Eye:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(this.EyeColor) + @"</td>
                    </tr>
                    <tr>
                        <td style='font-weight: bold;'>Aliases:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(this.AliasSummary) + @"</td>
                        <td style='font-weight: bold;'>Hair:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(this.HairColor) + @"</td>
                    </tr>
                    <tr>
                        <td style='font-weight: bold;'>Height:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(((this.Height / 12)).ToString() + " ft. " + (this.Height % 12).ToString() + " in.") + @"</td>
                        <td style='font-weight: bold;'>Weight:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(this.Weight.ToString() + " lbs. (Approx.)") + @"</td>
                    </tr>
                    <tr>
                        <td style='font-weight: bold;'>Build:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(this.Build) + @"</td>
                        <td style='font-weight: bold;'>D.O.B.:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(this.DateOfBirthSummary) + @"</td>
                    </tr>
                    <tr>
                        <td style='font-weight: bold;'>Category:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(this.Category) + @"</td>";
            if (this.Type.Equals(PersonType.Employee))
            {
                html += @"<td style='font-weight: bold;'>Eye:</td>
                                <td>" + System.Web.HttpUtility.HtmlEncode(EyeColor) + "</td>";
            }
            else 
            {
                html += @"<td></td>
                                <td></td>";
            }
            html += @"</tr>
                    <tr>
                        <td style='font-weight: bold;'>Keywords:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(GetDisplayKeywords()) + @"</td>
                        <td style='font-weight: bold;'>Groups:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(GetDisplayGroups()) + @"</td>
                    </tr>";
            if (!String.IsNullOrEmpty(this.PhysicalComments))
            {
                html += @"<tr>
                        <td style='font-weight: bold;' colspan=""4"">Notes/Comments/Outstanding Physical Features:</td>
                    </tr>
                    <tr>
                        <td colspan=""4"">" + System.Web.HttpUtility.HtmlEncode(this.PhysicalComments) + @"</td>
                    </tr>";
            }
            html += @"<tr>
                        <td style='font-weight: bold;'>Active:</td>";
            if (this.IsActive)
            {
                html += "<td>Yes</td>";
            }
            else
            {
                html += "<td>No</td>";
            }
            html += "<td style='font-weight: bold;'>CID:</td>";
            if (this.IsCid)
            {
                html += "<td>Yes</td>";
            }
            else
            {
                html += "<td>No</td>";
            }
            html += @"</tr>
                      <tr>
                        <td style='font-weight: bold;' colspan=""4"">" + this.BannedDescription + "</td>";

            html += @"</tr>
                    <tr>
                        <td style='font-weight: bold;'>Last Updated:</td>
                        <td colspan=""3"">" + System.Web.HttpUtility.HtmlEncode(VisualCasinoToolkit.DateTimeFormatter(this.LastModifiedDate)) +
                    @"</td>
                    </tr>
                </table>

                <h2 style='font: 14pt arial;font-weight: bold;border-bottom: 1px solid black;'>Contact Info.</h2>
                <table style='border-collapse: collapse;font:12pt arial; width: 100%;'>
                    <tr>
                        <td style='font-weight: bold;'>Address:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(this.Street) + @"</td>
                        <td rowspan=""8"">
                            <h3>Driver's License Info.</h3>
                            <table>
                                <tr>
                                    <td>License Number:</td>
                                    <td>" + System.Web.HttpUtility.HtmlEncode(this.LicenseNumber) + @"</td>                                    
                                </tr>
                                <tr>
                                    <td>Prov/State:</td>
                                    <td>" + System.Web.HttpUtility.HtmlEncode(this.LicenseStateProvince) + @"</td>                                    
                                </tr>
                                <tr>
                                    <td>Country:</td>
                                    <td>" + System.Web.HttpUtility.HtmlEncode(this.LicenseCountry) + @"</td>                                    
                                </tr>
                            </table>
                        </td>
                    </tr>
                    <tr>
                        <td style='font-weight: bold;'>City:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(this.City) + @"</td>
                        <td></td>
                    </tr>
                    <tr>
                        <td style='font-weight: bold;'>Prov/State:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(this.StateProvince) + @"</td>
                        <td></td>
                    </tr>
                    <tr>
                        <td style='font-weight: bold;'>Country:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(this.Country) + @"</td>
                        <td></td>
                    </tr>
                    <tr>
                        <td style='font-weight: bold;'>Postal Code:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(this.ZipPostalCode) + @"</td>
                        <td></td>
                    </tr>
                    <tr>
                        <td style='font-weight: bold;'>Phone:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(this.Phone) + @"</td>
                        <td></td>
                    </tr>
                    <tr>
                        <td style='font-weight: bold;'>Email:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(this.Email) + @"</td>
                        <td></td>
                    </tr>
                    <tr>
                        <td style='font-weight: bold;'>Other ID:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(this.SSN) + @"</td>
                        <td></td>
                    </tr>
                </table>

                <h2 style='font: 14pt arial;font-weight: bold;border-bottom: 1px solid black;'>Aliases</h2>
                <table style='border-collapse: collapse;font:12pt arial; width: 100%;'>                    
                    <tr>
                        <th style='text-align: left;font-weight: bold;border-bottom: 1px solid #000000;padding:0.3em;width: 110px;'>First Name</th>
                        <th style='text-align: left;font-weight: bold;border-bottom: 1px solid #000000;padding:0.3em;width: 110px;'>Middle Name</th>
                        <th style='text-align: left;font-weight: bold;border-bottom: 1px solid #000000;padding:0.3em;width: 110px;'>Last Name</th>
                        <th style='text-align: left;font-weight: bold;border-bottom: 1px solid #000000;padding:0.3em;'>Notes</th>
                    </tr>";
            foreach (Alias a in this.Aliases)
            {
                html += @"<tr>
                                <td style='font:10pt arial;text-align: left;border-bottom: 1px solid #c9c9c9;padding:0.3em;vertical-align: top;'>" +
                    System.Web.HttpUtility.HtmlEncode(a.FirstName) + @"</td>
                                <td style='font:10pt arial;text-align: left;border-bottom: 1px solid #c9c9c9;padding:0.3em;vertical-align: top;'>" +
                    System.Web.HttpUtility.HtmlEncode(a.MiddleName) + @"</td>
                                <td style='font:10pt arial;text-align: left;border-bottom: 1px solid #c9c9c9;padding:0.3em;vertical-align: top;'>" +
                    System.Web.HttpUtility.HtmlEncode(a.LastName) + @"</td>
                                <td style='font:10pt arial;text-align: left;border-bottom: 1px solid #c9c9c9;padding:0.3em;vertical-align: top;'>" +
                    System.Web.HttpUtility.HtmlEncode(a.Notes) + @"</td>
                            </tr>";
            }
            html += @"</table>

                <h2 style='font: 14pt arial;font-weight: bold;border-bottom: 1px solid black;'>Dates of Birth</h2>
                <table style='border-collapse: collapse;font:12pt arial; width: 100%;'>                    
                    <tr>
                        <th style='text-align: left;font-weight: bold;border-bottom: 1px solid #000000;padding:0.3em;'>Birth Date</th>
                        <th style='text-align: left;font-weight: bold;border-bottom: 1px solid #000000;padding:0.3em;'>Notes</th>
                    </tr>";
            foreach (DateOfBirth d in this.BirthDates)
            {
                html += @"<tr>
                                <td style='font:10pt arial;text-align: left;border-bottom: 1px solid #c9c9c9;padding:0.3em;vertical-align: top;'>" +
                    System.Web.HttpUtility.HtmlEncode(VisualCasinoToolkit.DateFormatter(d.BirthDate)) + @"</td>
                                <td style='font:10pt arial;text-align: left;border-bottom: 1px solid #c9c9c9;padding:0.3em;'>" +
                    System.Web.HttpUtility.HtmlEncode(d.Notes) + @"</td>
                            </tr>";
            }
            html += @"</table>

                </body>
            </html>";
            // Every "=" in the finished HTML becomes "=3D", as quoted-printable requires. The MIME
            // header is added after that replacement, so its own "=" characters are left as they
            // are.
            if (forMht)
            {
                html = "Content-Type: text/html;\r\n\tcharset=\"utf-8\"\r\nContent-Transfer-Encoding: quoted-printable\r\nContent-Location: file://\r\n\r\n=EF=BB=BF" +
                    html.Replace ("=", "=3D");
            }
            return html;
        }
        #endregion


        #endregion

        #region ITagable Members

        /// <summary>
        /// "Person" is the entity name under which TagSaver stores and deletes this record's tags.
        /// </summary>
        public static string GetEntity()
        {
            return "Person";
        }

        public string Entity
        {
            get { return Person.GetEntity(); }
        }

        public string DisplayDescription
        {
            // The description is the PersonId, then FullName, then a colon and the alias summary;
            // for example "42 Smith, John A: " followed by the aliases.
            get { return PersonId.ToString() + " " + FullName + ": " + AliasSummary; }
        }

        /// <summary>
        /// One tag set is appended for each searchable field, including the derived ban
        /// descriptions, all linked to this RecordID. Changing the list changes what the next save
        /// indexes.
        /// </summary>
        public List<ITag> GetTags()
        {
            List<ITag> tags = new List<ITag>();

            TagHelper.AppendTags(tags, Entity, PersonEnums.PersonTypeToName(this.type), this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, PersonEnums.PersonGenderToName(this.gender), this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.createdByCustomerCode, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.personId.ToString(), this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.firstName, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.middleName, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.lastName, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.eyeColor, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.hairColor, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.weight.ToString(), this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.height.ToString(), this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.build, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.race, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.physicalComments, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.street, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.city, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.stateProvince, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.zipPostalCode, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.country, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.phone, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.email, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.licenseNumber, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.licenseStateProvince, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.licenseCountry, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.ssn, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.category, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.accountNumber, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.employeeNumber, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.aliasSummary, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.dateOfBirthSummary, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.divisionCode, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.divisionName, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.departmentCode, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.departmentName, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.positionCode, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.positionName, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.BannedDescription, this.RecordID, this.RecordID);
            TagHelper.AppendTags(tags, Entity, this.ShortBannedDescription, this.RecordID, this.RecordID);
            return tags;
        }

        /// <summary>
        /// These are the dates saved with the tags: the main DOB, then the non-deleted BirthDates,
        /// then the alias dates of birth. DateTime.MinValue is skipped.
        /// </summary>
        public List<DateTime> GetDateTimes()
        {
            List<DateTime> dateTimes = new List<DateTime>();
            if (this.DOB > DateTime.MinValue)
            {
                dateTimes.Add(this.DOB);
            }
            foreach (DateOfBirth dob in this.BirthDates)
            {
                if (!dob.IsDeleted && dob.BirthDate > DateTime.MinValue)
                {
                    dateTimes.Add(dob.BirthDate);
                }
            }
            foreach (Alias alias in this.Aliases)
            {
                if (!alias.IsDeleted && alias.DOB > DateTime.MinValue)
                {
                    dateTimes.Add(alias.DOB);
                }
            }
            return dateTimes;
        }
        #endregion

        /// <summary>
        /// Clear cancels cts when this is set and then clears it. Nothing in this class assigns it.
        /// </summary>
        public System.Threading.Thread TemplateImageThread { get; set; }

        /// <summary>
        /// This blanks the personal data instead of removing the row. The record becomes inactive,
        /// public and filed under "&lt;DELETED&gt;", all children and related rows are deleted, and
        /// the emptied row is saved with no transaction. The connection is released in finally.
        /// </summary>
        internal void DoClearDelete(Renronia.Data.IDbConnectionFactory dbConnectionFactory)
        {
            DbConnection connection = dbConnectionFactory.CreateConnection();
            try
            {

                this.IsCidOnHold = false;
                this.IsActive = false;

                //Name
                this.FirstName = "";
                this.LastName = "";
                this.Suspect7Id = "";
                this.Suspect7Source = "";
                this.MiddleName = "";
                this.race = "";
                this.gender = PersonGender.None;
                this.eyeColor = "";
                this.hairColor = "";

                this.height = 0;
                this.weight = 0;

                this.DOB = System.DateTime.MinValue;

                this.positionGuid = Guid.Empty;

                this.accountNumber = "";
                this.category = "<DELETED>";
                this.street = "";
                this.city = "";
                this.stateProvince = "";
                this.country = "";
                this.zipPostalCode = "";
                this.phone = "";
                this.email = "";
                this.licenseStateProvince = "";
                this.licenseCountry = "";
                this.licenseNumber = "";
                this.ssn = "";
                this.PhysicalComments = "";
                this.IsPublicClearance = true;

                this.SetModifiedFlag();
                // The children are deleted before the save, so the saved row no longer has
                // attached aliases, images or other child rows.
                DeleteChildren(connection, null, true);
                base.Save(connection);
            }
            finally
            {
                dbConnectionFactory.DisposeConnection(connection);
            }
        }

        /// <summary>
        /// This counts the other active CID records by how their LastModifiedDate compares with the
        /// given date. "Before" counts later dates, "After" counts earlier ones, and "Same" counts
        /// equal ones. The counts default to 0 when no row for a type is read.
        /// </summary>
        internal static void GetCIDLastModifiedStats(Renronia.Data.IDbConnectionFactory dbConnectionFactory,Guid PersonGuid, DateTime LastModifiedDate, out int before, out int after, out int same)
        {
            DbConnection connection = dbConnectionFactory.CreateConnection();
            try
            {
                // The literal type column keeps the three count rows distinct, so UNION's removal
                // of duplicate rows never merges them, even when two counts are equal.
                string query = @"SELECT COUNT(*) as Counter, 'Before' as type FROM Persons 
WHERE IsCID <> 0 
AND IsActive = 1
AND PersonGUID <> @PersonGUID
AND LastModifiedDate > @LastModifiedDate

UNION

SELECT COUNT(*) as Counter, 'After' as type FROM Persons 
WHERE IsCID <> 0 
AND IsActive = 1
AND PersonGUID <> @PersonGUID
AND LastModifiedDate < @LastModifiedDate

UNION

SELECT COUNT(*) as Counter, 'Same' as type FROM Persons 
WHERE IsCID <> 0 
AND IsActive = 1
AND PersonGUID <> @PersonGUID
AND LastModifiedDate = @LastModifiedDate
";
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters.Add("PersonGUID", PersonGuid);
                parameters.Add("LastModifiedDate", LastModifiedDate);

                same = 0;
                before = 0;
                after = 0;
                using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, null, query, parameters))
                {
                    while (reader.Read())
                    {
                        string tempType = ReaderUtils.ReadString(reader, "type");
                        int tempCount = ReaderUtils.ReadInt(reader, "Counter");
                        switch (tempType)
                        {
                            case "Before":
                                before = tempCount;
                                break;
                            case "After":
                                after = tempCount;
                                break;
                            case "Same":
                                same = tempCount;
                                break;
                        }
                    }
                }
            }
            finally
            {
                dbConnectionFactory.DisposeConnection(connection);
            }
        }

        /// <summary>
        /// This converts the suspect into an unsaved Person without touching the database; it
        /// passes a null connection, so save must be false.
        /// </summary>
        internal static Person ImportFromVC7(Alravik.VisualCasino.SinClient7.BL.Suspect suspect, string suspect7Source)
        {
            return ImportFromVC7(null, null, suspect, suspect7Source, false);
        }

        /// <summary>
        /// The suspect is fetched by id from the Suspect7 source. If it is not found there, the
        /// local copy is fetched by Suspect7Id instead, and the Person is returned whether or not
        /// that fetch found a row.
        /// </summary>
        internal static Person ImportFromVC7(DbConnection connection, DbTransaction trans, string suspect7Id, string suspect7Source, bool save)
        {
            Alravik.VisualCasino.SinClient7.BL.Suspect suspect = Alravik.VisualCasino.SinClient7.BL.Suspect.GetSuspect(Alravik.VisualCasino.SinClient7.SinConnectionFactory.defaultFactory.GetConnection(suspect7Source), suspect7Id);
            if (suspect != null)
            {
                return ImportFromVC7(connection, trans, suspect, suspect7Source, save);
            }
            else
            {
                Person result = new Person();
                result.FetchBySuspectId(connection, trans, suspect7Id);
                return result;
            }
        }

        /// <summary>
        /// This maps an external suspect onto a Person of type External. With save, it updates the
        /// existing local copy found by Suspect7Id, or creates one, and writes it in the given
        /// transaction. Without save, it builds a new object only and never uses the connection.
        /// </summary>
        internal static Person ImportFromVC7(DbConnection connection, DbTransaction trans, Alravik.VisualCasino.SinClient7.BL.Suspect suspect, string suspect7Source, bool save)
        {
            Alravik.VisualCasino.SinClient7.BL.Suspect vc7Person = suspect;
            Person result = new Person();
            if (vc7Person == null)
            {
                return result;
            }

            if (save)
            {
                // When a stored copy exists it is reused, so its RecordID and PersonId are kept
                // and the save updates it rather than inserting a duplicate.
                if (!result.FetchBySuspectId(connection, trans, suspect.id))
                {
                    result = new Person();
                }
                else
                {
                    // Fetch reads no children, so the stored aliases and keywords are read for
                    // the checks below.
                    result.aliases = Alias.FetchAliasesByGuid(connection, trans, result.RecordID);
                    result.keywords = PersonKeyword.FetchPersonKeywordsForPerson(connection, trans, result.RecordID);
                }
            }
            if (vc7Person != null)
            {
                result.PhysicalComments = "";
                result.Suspect7Id = vc7Person.id;
                result.Suspect7Source = suspect7Source;
                result.Suspect7MappedScore = vc7Person.mappedScore;
                result.Suspect7TextScore = vc7Person.textScore;
                result.Type = PersonType.External;
                result.firstName = vc7Person.firstName;
                result.middleName = vc7Person.middleName;
                result.lastName = vc7Person.lastName;
                // This date does not survive a save, because resetLastModifiedDate stays true and
                // BeforeSave replaces it with the server time.
                result.LastModifiedDate = vc7Person.lastUpdateDate_date;
                result.EyeColor = vc7Person.eyes;
                result.DOB = vc7Person.dateOfBirth_date;
                result.physicalComments = vc7Person.description;
                result.Gender = PersonEnums.GetGender(vc7Person.gender);
                result.HairColor = vc7Person.hair;
                // The height and weight text fill the numeric values only when those are still
                // zero or less. A stored copy that already has numbers keeps them.
                result.HeightString = vc7Person.height;
                result.Race = vc7Person.race;
                result.WeightString = vc7Person.weight;
                // "<EXTERNAL>" marks imported records in the category lists.
                result.Category = "<EXTERNAL>";
                // Tags and aliases not already on the person are appended to its lists.
                foreach (string tag in vc7Person.tags)
                {
                    if (result.HasKeyword(tag, false))
                    {
                        continue;
                    }
                    PersonKeyword keyword = new PersonKeyword();
                    keyword.Value = tag;
                    result.keywords.Add(keyword);
                }
                foreach (Alravik.VisualCasino.SinClient7.BL.Alias alias in vc7Person.aliases)
                {
                    if (result.HasAlias(alias.firstName, alias.middleName, alias.lastName, alias.dateOfBirth_date))
                    {
                        continue;
                    }
                    Alias a = new Alias();
                    a.First = alias.firstName;
                    a.Middle = alias.middleName;
                    a.Last = alias.lastName;
                    a.DOB = alias.dateOfBirth_date;
                    result.aliases.Add(a);
                }
                // The save includes the children, so keywords and aliases added here are written
                // in the same transaction.
                if (save)
                {
                    result.Save(connection, trans, true);
                }
            }
            return result;
        }

        /// <summary>
        /// These are the photos of the linked Suspect7 record. The class only reads this list; it
        /// does not fill it.
        /// </summary>
        public List<Alravik.VisualCasino.SinClient7.BL.Photo> Suspect7Photos { get; set; }

        /// <summary>
        /// The person's Suspect7Source is written onto each photo in the existing list, and that
        /// same list is returned. It returns null when no photos are set.
        /// </summary>
        public List<Alravik.VisualCasino.SinClient7.BL.Photo> GetSuspect7PhotosWithSource()
        {
            List<Alravik.VisualCasino.SinClient7.BL.Photo> result = this.Suspect7Photos;
            if (result != null)
            {
                foreach (Alravik.VisualCasino.SinClient7.BL.Photo photo in result)
                {
                    photo.source = this.Suspect7Source;
                }
            }
            return result;
        }
    }
    #endregion
}
