/*
 * Maps one scanned identity document to a row of the PersonDocuments table, holding each column in
 * a Track wrapper so the object can tell which values changed since loading. Scan data enters
 * through SetFromScan, database rows through SetProperties (which expects a reader built from
 * SelectQuery), and SetParameters plus InsertQuery or UpdateQuery write values back. The raw scan
 * file is stored in and read from the OriginalDoc column by SaveBlob and ReadBlob, and GetImages
 * rebuilds the document images from either the local file or that column. The Converted properties
 * turn coded hair, eye, height and weight values into display text. Merge folds a second
 * document's fields and images into this one, after which GetImages serves the merged image list.
 */
using GalnoBex;
using GalnoBex.Data;
using GalnoBex.IO;
using GalnoBex.Logging;
using GalnoBex.Utils;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using System.Drawing;
using Alravik.VisualCasino.BL.ThirdParty;

namespace Alravik.VisualCasino.BL
{
    public class PersonDocument : ILoaderGuid, ILockable
    {
        /// <summary>
        /// Null until Merge runs; once set, GetImages returns this list as is instead of loading
        /// images from the file or database.
        /// </summary>
        private List<Image> mergeImages;

        /// <summary>
        /// Each Track pairs a column name with its current value so changes since loading can be
        /// detected; PersonDocumentGuidTrack is the only one built with true as its second
        /// argument.
        /// </summary>
        readonly Track<Guid> PersonDocumentGuidTrack = new("PersonDocumentGuid", true, Guid.Empty, Guid.Empty);
        readonly Track<Guid> PersonGuidTrack = new("PersonGuid", false, Guid.Empty, Guid.Empty);
        /// <summary>
        /// CreationDate is never added to trackers, so it takes no part in IsModified,
        /// SetParameters or UpdateQuery; the insert fills the column with GetDate() on the server
        /// instead.
        /// </summary>
        readonly Track<DateTime> CreationDateTrack = new("CreationDate", false, DateTime.Now, DateTime.MinValue);
        readonly Track<Guid> CreatedByUserGuidTrack = new("CreatedByUserGuid", false, Guid.Empty, Guid.Empty);

        /// <summary>
        /// All string tracks start from an empty string and share the same fourth argument.
        /// </summary>
        readonly Track<string> FirstNameTrack = new("FirstName", false, "", "~WillNeverBeNull~");
        readonly Track<string> LastNameTrack = new("LastName", false, "", "~WillNeverBeNull~");
        readonly Track<string> MiddleNameTrack = new("MiddleName", false, "", "~WillNeverBeNull~");

        readonly Track<string> BirthDateTrack = new("BirthDate", false, "", "~WillNeverBeNull~");
        readonly Track<string> ExpiryDateTrack = new("ExpiryDate", false, "", "~WillNeverBeNull~");
        readonly Track<string> IssueDateTrack = new("IssueDate", false, "", "~WillNeverBeNull~");

        readonly Track<string> DocumentTypeTrack = new("DocumentType", false, "", "~WillNeverBeNull~");
        readonly Track<string> DocumentNumberTrack = new("DocumentNumber", false, "", "~WillNeverBeNull~");

        readonly Track<string> AddressTrack = new("Address", false, "", "~WillNeverBeNull~");
        readonly Track<string> CityTrack = new("City", false, "", "~WillNeverBeNull~");
        readonly Track<string> StateTrack = new("State", false, "", "~WillNeverBeNull~");
        readonly Track<string> ZipCodeTrack = new("ZipCode", false, "", "~WillNeverBeNull~");

        readonly Track<string> HairColorTrack = new("HairColor", false, "", "~WillNeverBeNull~");
        readonly Track<string> EyeColorTrack = new("EyeColor", false, "", "~WillNeverBeNull~");

        readonly Track<string> HeightTrack = new("Height", false, "", "~WillNeverBeNull~");
        readonly Track<string> WeightTrack = new("Weight", false, "", "~WillNeverBeNull~");

        /// <summary>
        /// These three int tracks use the shorter constructor form, with a starting value of 0.
        /// </summary>
        readonly Track<int> ChecksumTrack = new("Checksum", false, 0);
        readonly Track<int> SecurityCheckTrack = new("SecurityCheck", false, 0);
        readonly Track<int> InvertImagesTrack = new("InvertImages", false, 0);

        /// <summary>
        /// Filled once in the constructor; IsModified, SetParameters and UpdateQuery all walk this
        /// list, so a track left out of it is never saved or checked for changes.
        /// </summary>
        private List<ITrack> trackers = [];

        /// <summary>
        /// Registers every track except CreationDateTrack in trackers; a new column needs its track
        /// added here to be saved.
        /// </summary>
        public PersonDocument()
        {
            trackers.Add(PersonDocumentGuidTrack);
            trackers.Add(PersonGuidTrack);
            trackers.Add(CreatedByUserGuidTrack);

            trackers.Add(FirstNameTrack);
            trackers.Add(LastNameTrack);
            trackers.Add(MiddleNameTrack);

            trackers.Add(BirthDateTrack);
            trackers.Add(ExpiryDateTrack);
            trackers.Add(IssueDateTrack);

            trackers.Add(DocumentTypeTrack);
            trackers.Add(DocumentNumberTrack);

            trackers.Add(AddressTrack);
            trackers.Add(CityTrack);
            trackers.Add(StateTrack);
            trackers.Add(ZipCodeTrack);

            trackers.Add(HairColorTrack);
            trackers.Add(EyeColorTrack);

            trackers.Add(HeightTrack);
            trackers.Add(WeightTrack);

            trackers.Add(ChecksumTrack);
            trackers.Add(SecurityCheckTrack);
            trackers.Add(InvertImagesTrack);
        }

        /// <summary>
        /// Gives the display name, so lists and combo boxes bound to these objects show the
        /// holder's name.
        /// </summary>
        public override string ToString()
        {
            return PersonDocumentFullName;
        }

        public Guid PersonDocumentGuid { get => PersonDocumentGuidTrack.Value; set => PersonDocumentGuidTrack.Value = value; }
        public Guid PersonGuid { get => PersonGuidTrack.Value; set => PersonGuidTrack.Value = value; }
        public DateTime CreationDate { get => CreationDateTrack.Value; set => CreationDateTrack.Value = value; }
        public Guid CreatedByUserGuid { get => CreatedByUserGuidTrack.Value; set => CreatedByUserGuidTrack.Value = value; }
        /// <summary>
        /// Plain properties, not tracked: they are filled only by SetProperties from the Users
        /// columns joined in SelectQuery and are never written back.
        /// </summary>
        public string CreatedByUserName { get; set; }
        public string CreatedByFullName { get; set; }
        public string FirstName { get => FirstNameTrack.Value; set => FirstNameTrack.Value = value; }
        public string LastName { get => LastNameTrack.Value; set => LastNameTrack.Value = value; }
        public string MiddleName { get => MiddleNameTrack.Value; set => MiddleNameTrack.Value = value; }

        public string BirthDate { get => BirthDateTrack.Value; set => BirthDateTrack.Value = value; }
        public string ExpiryDate { get => ExpiryDateTrack.Value; set => ExpiryDateTrack.Value = value; }
        public string IssueDate { get => IssueDateTrack.Value; set => IssueDateTrack.Value = value; }

        public string DocumentType { get => DocumentTypeTrack.Value; set => DocumentTypeTrack.Value = value; }
        public string DocumentNumber { get => DocumentNumberTrack.Value; set => DocumentNumberTrack.Value = value; }

        /// <summary>
        /// Trim drops the joining space when either part is empty, e.g. DocumentType "" and
        /// DocumentNumber "123" gives "123".
        /// </summary>
        public string DocumentTypeNumber { get => (DocumentType + " " + DocumentNumber).Trim(); }

        public string Address { get => AddressTrack.Value; set => AddressTrack.Value = value; }
        public string City { get => CityTrack.Value; set => CityTrack.Value = value; }
        public string State { get => StateTrack.Value; set => StateTrack.Value = value; }
        public string ZipCode { get => ZipCodeTrack.Value; set => ZipCodeTrack.Value = value; }

        /// <summary>
        /// Joins the four address parts with spaces, or with CRLF when singleLine is false; empty
        /// parts are not skipped, so an empty City yields two spaces in a row in the single-line
        /// form.
        /// </summary>
        public string GetFullAddress(bool singleLine)
        {
            if (singleLine)
                return (Address + " " + City + " " + State + " " + ZipCode);
            else
                return (Address + "\r\n" + City + "\r\n" + State + "\r\n" + ZipCode);
        }

        public string HairColor { get => HairColorTrack.Value; set => HairColorTrack.Value = value; }
        /// <summary>
        /// Maps the coded hair colour to a display word with a case-insensitive match on the
        /// trimmed value; the unknown code becomes an empty string and any other text is returned
        /// trimmed but unchanged.
        /// </summary>
        public string HairColorConverted
        {
            get
            {
                var hairColorTemp = HairColor.Trim();

                if (string.Equals("HAIR_COLOUR_UNK", hairColorTemp, StringComparison.OrdinalIgnoreCase))
                    return "";

                if (string.Equals("HAIR_COLOUR_BAL", hairColorTemp, StringComparison.OrdinalIgnoreCase))
                    return "Bald";

                if (string.Equals("HAIR_COLOUR_BLK", hairColorTemp, StringComparison.OrdinalIgnoreCase))
                    return "Black";

                if (string.Equals("HAIR_COLOUR_BLN", hairColorTemp, StringComparison.OrdinalIgnoreCase))
                    return "Blond";

                if (string.Equals("HAIR_COLOUR_BRO", hairColorTemp, StringComparison.OrdinalIgnoreCase))
                    return "Brown";

                if (string.Equals("HAIR_COLOUR_GRY", hairColorTemp, StringComparison.OrdinalIgnoreCase))
                    return "Grey";

                if (string.Equals("HAIR_COLOUR_RED", hairColorTemp, StringComparison.OrdinalIgnoreCase))
                    return "Red";

                if (string.Equals("HAIR_COLOUR_SDY", hairColorTemp, StringComparison.OrdinalIgnoreCase))
                    return "Sandy";

                if (string.Equals("HAIR_COLOUR_WHI", hairColorTemp, StringComparison.OrdinalIgnoreCase))
                    return "White";

                return hairColorTemp;
            }
        }

        public string EyeColor { get => EyeColorTrack.Value; set => EyeColorTrack.Value = value; }
        /// <summary>
        /// Same scheme as HairColorConverted for eye colour codes: case-insensitive match on the
        /// trimmed value, unknown code gives "", unrecognised text passes through trimmed.
        /// </summary>
        public string EyeColorConverted
        {
            get
            {
                var eyeColorTemp = EyeColor.Trim();

                if (string.Equals("EYE_COLOUR_UNK", eyeColorTemp, StringComparison.OrdinalIgnoreCase))
                    return "";

                if (string.Equals("EYE_COLOUR_BLK", eyeColorTemp, StringComparison.OrdinalIgnoreCase))
                    return "Black";

                if (string.Equals("EYE_COLOUR_BLU", eyeColorTemp, StringComparison.OrdinalIgnoreCase))
                    return "Blue";

                if (string.Equals("EYE_COLOUR_BRO", eyeColorTemp, StringComparison.OrdinalIgnoreCase))
                    return "Brown";

                if (string.Equals("EYE_COLOUR_GRY", eyeColorTemp, StringComparison.OrdinalIgnoreCase))
                    return "Grey";

                if (string.Equals("EYE_COLOUR_GRN", eyeColorTemp, StringComparison.OrdinalIgnoreCase))
                    return "Green";

                if (string.Equals("EYE_COLOUR_HAZ", eyeColorTemp, StringComparison.OrdinalIgnoreCase))
                    return "Hazel";

                if (string.Equals("EYE_COLOUR_MAR", eyeColorTemp, StringComparison.OrdinalIgnoreCase))
                    return "Maroon";

                if (string.Equals("EYE_COLOUR_PNK", eyeColorTemp, StringComparison.OrdinalIgnoreCase))
                    return "Pink";

                if (string.Equals("EYE_COLOUR_DIC", eyeColorTemp, StringComparison.OrdinalIgnoreCase))
                    return "Dichromatic";

                return eyeColorTemp;
            }
        }

        public string Height { get => HeightTrack.Value; set => HeightTrack.Value = value; }
        /// <summary>
        /// Turns the stored height into display text through Person.GetHeightToString, which
        /// receives whole inches; unknown values and values carrying a weight unit give "", and any
        /// text with no unit marker is returned as is.
        /// </summary>
        public string HeightConverted
        {
            get
            {
                var heightTemp = Height.Trim();

                // These checks run before the unit checks, so a value holding both an unknown or
                // weight marker and a length marker returns "".
                if (heightTemp.Contains("MEASUREMENT_UNKNOWN"))
                    return "";
                if (heightTemp.Contains("MEASUREMENT_LB"))
                    return "";
                if (heightTemp.Contains("MEAUSREMENT_KG"))
                    return "";

                if (heightTemp.Contains("MEASUREMENT_IN"))
                {
                    // The digits are parsed as a float and rounded to int by Convert.ToInt32,
                    // which rounds to the nearest integer with ties going to even.
                    heightTemp = StringHelper.RemoveNonNumeric(heightTemp);
                    try
                    {
                        return (Person.GetHeightToString(Convert.ToInt32(float.Parse(heightTemp))));
                    }
                    catch (Exception e1)
                    {
                        // A parse failure, such as no digits left after stripping, is logged at
                        // debug level and shown as an empty height rather than thrown.
                        ApplicationLogs.AddLog("HeightConverted", e1.Message + ": " + e1.StackTrace, LogLevel.Debug);
                        return "";
                    }
                }

                if (heightTemp.Contains("MEASUREMENT_CM"))
                {
                    heightTemp = StringHelper.RemoveNonNumeric(heightTemp);
                    try
                    {
                        // Centimetres become inches here, e.g. 180 gives 180 * 0.393701 = 70.87,
                        // which rounds to 71 inches.
                        return (Person.GetHeightToString(Convert.ToInt32(float.Parse(heightTemp) * 0.393701)));
                    }
                    catch (Exception e1)
                    {
                        ApplicationLogs.AddLog("HeightConverted", e1.Message + ": " + e1.StackTrace, LogLevel.Debug);
                        return "";
                    }
                }
                return heightTemp;
            }
        }

        public string Weight { get => WeightTrack.Value; set => WeightTrack.Value = value; }
        public int Checksum { get => ChecksumTrack.Value; set => ChecksumTrack.Value = value; }
        public int SecurityCheck { get => SecurityCheckTrack.Value; set => SecurityCheckTrack.Value = value; }
        public int InvertImages { get => InvertImagesTrack.Value; set => InvertImagesTrack.Value = value; }

        /// <summary>
        /// Turns the stored weight into display text through Person.GetWeightToString, which
        /// receives whole pounds; unknown values and values carrying a length unit give "", and
        /// text with no unit marker passes through.
        /// </summary>
        public string WeightConverted
        {
            get
            {
                var weightTemp = Weight.Trim();

                if (weightTemp.Contains("MEASUREMENT_UNKNOWN"))
                    return "";

                if (weightTemp.Contains("MEASUREMENT_LB"))
                {
                    weightTemp = StringHelper.RemoveNonNumeric(weightTemp);
                    try
                    {
                        // Pounds are parsed as a float and rounded to the nearest int; a parse
                        // failure is logged and gives "".
                        return (Person.GetWeightToString(Convert.ToInt32(float.Parse(weightTemp))));
                    }
                    catch (Exception e1)
                    {
                        ApplicationLogs.AddLog("HeightConverted", e1.Message + ": " + e1.StackTrace, LogLevel.Debug);
                        return "";
                    }
                }

                if (weightTemp.Contains("MEAUSREMENT_KG"))
                {
                    weightTemp = StringHelper.RemoveNonNumeric(weightTemp);
                    try
                    {
                        // Kilograms become pounds here, e.g. 80 gives 80 * 2.20462 = 176.37, which
                        // rounds to 176 pounds.
                        return (Person.GetWeightToString(Convert.ToInt32(float.Parse(weightTemp) * 2.20462)));
                    }
                    catch (Exception e1)
                    {
                        ApplicationLogs.AddLog("WeightConverted", e1.Message + ": " + e1.StackTrace, LogLevel.Debug);
                        return "";
                    }
                }
                if (weightTemp.Contains("MEASUREMENT_IN"))
                    return "";
                if (weightTemp.Contains("MEASUREMENT_CM"))
                    return "";
                return weightTemp;
            }
        }

        /// <summary>
        /// Works from WeightConverted rather than the raw value, so it only returns a number when
        /// the display text still holds digits; an empty or digit-free result fails TryParse and
        /// gives null.
        /// </summary>
        public int? GetWeightPounds()
        {
            var weightTemp = WeightConverted;
            // Longer suffixes are removed first so that replacing "lb" cannot leave a stray "s."
            // behind, e.g. "176 lbs." becomes "176".
            weightTemp = weightTemp.Replace(" lbs.", "").Replace("lbs.", "").Replace(" lbs", "").Replace("lbs", "").Replace(" lb", "").Replace("lb", "");

            var result = 0;
            if (Int32.TryParse(StringHelper.RemoveNonNumeric(weightTemp), out result))
                return result;
            else
                return null;
        }

        /// <summary>
        /// Splits HeightConverted on the feet and inch markers and parses the first two pieces,
        /// e.g. "5 ft 10 in" splits into "5 ", " 10 " and "", giving 5 feet and 10 inches;
        /// Int32.Parse accepts the surrounding spaces.
        /// </summary>
        public int? GetHeightFeet(out int? inches)
        {
            var heightTemp = HeightConverted;
            // The dotted forms come before the bare ones so that "ft." is matched as one marker
            // where both could apply.
            var delimiter1 = new string[6] { "ft.", "in.", "ft", "in", "\"", "'" };

            string[] temp = heightTemp.Split(delimiter1, StringSplitOptions.None);
            if (delimiter1.Length > 1)
            {
                try
                {
                    // Fewer than two pieces, such as an empty height, makes the indexing throw;
                    // that lands in the catch, so both outputs come back null.
                    var feetString = temp[0];
                    var inchesString = temp[1];

                    inches = Int32.Parse(inchesString);
                    return Int32.Parse(feetString);
                }
                catch
                {
                    inches = null;
                    return null;
                }
            }

            inches = null;
            return null;
        }

        /// <summary>
        /// Built from first, middle and last name through Name; the true argument picks the Name
        /// formatting used here.
        /// </summary>
        public string PersonDocumentFullName
        {
            get
            {
                Name n = new Name(FirstName, MiddleName, LastName);
                return n.ToString(true);
            }
        }

        #region ILoaderAbstractGuid Members

        /// <summary>
        /// A record counts as new while its guid is Guid.Empty; the setter is empty, so assigning
        /// IsNew has no effect and only SetParameters or RecordGuid change it.
        /// </summary>
        public bool IsNew { get => PersonDocumentGuid.Equals(Guid.Empty); set { } }

        /// <summary>
        /// New records always report modified; otherwise any changed track in trackers makes it
        /// true, and an empty change set gives false.
        /// </summary>
        public bool IsModified
        {
            get
            {
                if (IsNew) return true;

                foreach (ITrack track in trackers)
                {
                    if (track.IsChanged)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Adds the command parameters for an insert or update: on a new record every track is
        /// added, on an existing one only changed tracks plus any track reporting IsPrimary.
        /// </summary>
        public void SetParameters(DbCommand command)
        {
            // IsNew is read once before the guid is assigned, because after the assignment below
            // it would be false and the loop would add only changed tracks, leaving the insert
            // short of parameters.
            var isNew = IsNew;

            if (isNew)
            {
                PersonDocumentGuid = Guid.NewGuid();
            }

            foreach (ITrack track in trackers)
            {
                if (track.IsChanged || isNew)
                    track.AddParameter(command);
                else if (track.IsPrimary && !isNew)
                    track.AddParameter(command);
            }
        }

        /// <summary>
        /// Shared by UpdateQuery, RecordFieldName and both blob methods, so they all address the
        /// same table.
        /// </summary>
        public static string TableName = "PersonDocuments";

        /// <summary>
        /// Fixed insert that names every column and parameter; it relies on SetParameters having
        /// added every track, which it does when IsNew was true.
        /// </summary>
        public string InsertQuery
        {
            get
            {
                return @"
INSERT INTO [dbo].[PersonDocuments]
           ([PersonDocumentGuid]
           ,[PersonGuid]
           ,[CreationDate]
           ,[CreatedByUserGuid]
           ,[LastName]
           ,[MiddleName]
           ,[FirstName]
           ,[BirthDate]
           ,[ExpiryDate]
           ,[IssueDate]
           ,[DocumentType]
           ,[DocumentNumber]
           ,[Address]
           ,[CIty]
           ,[State]
           ,[ZipCode]
           ,[HairColor]
           ,[EyeColor]
           ,[Height]
           ,[Weight]
           ,[Checksum]
           ,[SecurityCheck]
            ,[InvertImages])
     VALUES
           (@PersonDocumentGuid
           ,@PersonGuid
           ,GetDate()
           ,@CreatedByUserGuid
           ,@LastName
           ,@MiddleName
           ,@FirstName
           ,@BirthDate
           ,@ExpiryDate
           ,@IssueDate
           ,@DocumentType
           ,@DocumentNumber
           ,@Address
           ,@CIty
           ,@State
           ,@ZipCode
           ,@HairColor
           ,@EyeColor
           ,@Height
           ,@Weight
           ,@Checksum
           ,@SecurityCheck
            ,@InvertImages)
";
            }
        }

        /// <summary>
        /// Built from trackers by Track.GetUpdateQuery, so its columns follow the same list
        /// SetParameters fills from.
        /// </summary>
        public string UpdateQuery
        {
            get
            {
                return Track.GetUpdateQuery(TableName, trackers);
            }
        }

        /// <summary>
        /// Exposes the guid under the generic record name; setting it also changes IsNew, since
        /// that compares this same guid with Guid.Empty.
        /// </summary>
        public Guid RecordGuid
        {
            get
            {
                return this.PersonDocumentGuid;
            }
            set
            {
                this.PersonDocumentGuid = value;
            }
        }

        /// <summary>
        /// Table-qualified so it stays unambiguous when the query joins Users.
        /// </summary>
        public string RecordFieldName
        {
            get
            {
                return TableName + ".PersonDocumentGuid";
            }
        }

        #endregion ILoaderAbstractGuid Members

        #region ILoader Members

        /// <summary>
        /// Guid and date tracks are read through ReaderUtils with an explicit fallback value; the
        /// remaining tracks are initialised from the reader by their own column names.
        /// </summary>
        public void SetProperties(DbDataReader reader)
        {
            PersonDocumentGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "PersonDocumentGuid"), Guid.Empty);
            PersonGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "PersonGuid"), Guid.Empty);
            // These two columns exist only through the aliases in SelectQuery, so the reader must
            // come from that query or a query with the same aliases.
            CreatedByUserName = ReaderUtils.ReadString(reader, "CreatedByUserName");
            CreatedByFullName = ReaderUtils.ReadString(reader, "CreatedByFullName");
            CreationDateTrack.InitValue(ReaderUtils.ReadDateTime(reader, "CreationDate"), DateTime.MinValue);
            CreatedByUserGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "CreatedByUserGuid"), Guid.Empty);

            FirstNameTrack.InitValue(reader);
            LastNameTrack.InitValue(reader);
            MiddleNameTrack.InitValue(reader);

            BirthDateTrack.InitValue(reader);
            ExpiryDateTrack.InitValue(reader);
            IssueDateTrack.InitValue(reader);

            DocumentTypeTrack.InitValue(reader);
            DocumentNumberTrack.InitValue(reader);

            AddressTrack.InitValue(reader);
            CityTrack.InitValue(reader);
            StateTrack.InitValue(reader);
            ZipCodeTrack.InitValue(reader);

            HairColorTrack.InitValue(reader);
            EyeColorTrack.InitValue(reader);

            HeightTrack.InitValue(reader);
            WeightTrack.InitValue(reader);

            ChecksumTrack.InitValue(reader);
            SecurityCheckTrack.InitValue(reader);
            InvertImagesTrack.InitValue(reader);
        }

        /// <summary>
        /// LEFT JOIN keeps documents whose creating user has no matching Users row; the two user
        /// columns then come back as database nulls.
        /// </summary>
        public string SelectQuery
        {
            get
            {
                return @"
SELECT [dbo].[PersonDocuments].[PersonDocumentGuid]
      ,[dbo].[PersonDocuments].[PersonGuid]
      ,[dbo].[PersonDocuments].[CreationDate]
      ,[dbo].[PersonDocuments].[CreatedByUserGuid]
      ,[dbo].[PersonDocuments].[LastName]
      ,[dbo].[PersonDocuments].[MiddleName]
      ,[dbo].[PersonDocuments].[FirstName]
      ,[dbo].[PersonDocuments].[BirthDate]
      ,[dbo].[PersonDocuments].[ExpiryDate]
      ,[dbo].[PersonDocuments].[IssueDate]
      ,[dbo].[PersonDocuments].[DocumentType]
      ,[dbo].[PersonDocuments].[DocumentNumber]
      ,[dbo].[PersonDocuments].[Address]
      ,[dbo].[PersonDocuments].[CIty]
      ,[dbo].[PersonDocuments].[State]
      ,[dbo].[PersonDocuments].[ZipCode]
      ,[dbo].[PersonDocuments].[HairColor]
      ,[dbo].[PersonDocuments].[EyeColor]
      ,[dbo].[PersonDocuments].[Height]
      ,[dbo].[PersonDocuments].[Weight]      
      ,[dbo].[PersonDocuments].[Checksum]      
      ,[dbo].[PersonDocuments].[SecurityCheck]      
    ,[dbo].[PersonDocuments].[InvertImages]
,Users.Username as CreatedByUserName
,Users.FullName as CreatedByFullName
  FROM [dbo].[PersonDocuments]
LEFT JOIN Users
ON Users.UserGuid = [dbo].[PersonDocuments].[CreatedByUserGuid]
";
            }
        }

        #endregion ILoader Members

        #region IDeleter Members

        /// <summary>
        /// The caller chooses the parameter name and must bind the document guid to it on the
        /// command.
        /// </summary>
        public string GetDeleteQuery(string guidParamName)
        {
            return "DELETE [dbo].[PersonDocuments] WHERE PersonDocumentGuid =  @" + guidParamName;
        }

        /// <summary>
        /// Always allows deletion and gives an empty reason; no related rows are checked.
        /// </summary>
        public bool CanDelete(out string reason, DbConnection connection, DbTransaction trans)
        {
            reason = "";
            return true;
        }

        /// <summary>
        /// Empty delete and save hooks; nothing runs around these operations for this table.
        /// </summary>
        public void BeforeDelete(DbConnection connection, DbTransaction trans)
        {
        }

        public void AfterDelete(DbConnection connection, DbTransaction trans)
        {
        }

        #endregion IDeleter Members

        #region ISaver Members

        public void BeforeSave(DbConnection connection, DbTransaction trans)
        {
        }

        public void AfterSave(DbConnection connection, DbTransaction trans)
        {
        }

        #endregion ISaver Members

        /// <summary>
        /// Set by the caller; nothing in this class reads it.
        /// </summary>
        public bool Locked { get; set; }

        /// <summary>
        /// Uses the guid text as the lock key, so every unsaved document shares the Guid.Empty key
        /// until SetParameters assigns a guid.
        /// </summary>
        public string LockString
        {
            get
            {
                return this.PersonDocumentGuid.ToString();
            }
        }

        /// <summary>
        /// Joins items with ", ", e.g. ["ANN", "MARIE"] gives "ANN, MARIE"; an empty list gives "".
        /// </summary>
        private string StringListToString(List<string> items)
        {
            var result = "";
            var separator = "";
            foreach (var str in items)
            {
                result = result + separator + str;
                separator = ", ";
            }
            return result;
        }

        /// <summary>
        /// Same joining as StringListToString, with each date formatted by
        /// VisualCasinoToolkit.DateFormatter first, so the stored dates are text in that format.
        /// </summary>
        public string DateListToString(List<DateTime> dateList)
        {
            var result = "";
            var separator = "";
            foreach (var date in dateList)
            {
                result = result + separator + VisualCasinoToolkit.DateFormatter(date);
                separator = ", ";
            }
            return result;
        }

        /// <summary>
        /// Builds this PersonDocument's sub-properties from the contents of the 3M scan
        /// </summary>
        /// <param name="scan"> PersonDocument scan to load from</param>
        internal void SetFromScan(_3MScanHolder scan)
        {
            // Values go through the property setters, so each field's track sees the new value
            // when the record is later saved.
            FirstName = StringListToString(scan.GetFirstNameList());
            MiddleName = StringListToString(scan.GetMiddleNameList());
            LastName = StringListToString(scan.GetLastNameList());
            BirthDate = DateListToString(scan.GetDateOfBirthList());
            ExpiryDate = DateListToString(scan.GetExpiryDateList());
            IssueDate = DateListToString(scan.GetIssueDateList());
            DocumentType = StringListToString(scan.GetDocumentTypes());
            DocumentNumber = StringListToString(scan.GetDocumentNumbers());
            Address = StringListToString(scan.GetAddresses());
            City = StringListToString(scan.GetCities());
            State = StringListToString(scan.GetStates());
            ZipCode = StringListToString(scan.GetZipCodes());
            HairColor = StringListToString(scan.GetHairColors());
            EyeColor = StringListToString(scan.GetEyeColors());
            Height = StringListToString(scan.GetHeights());
            Weight = StringListToString(scan.GetWeights());
            Checksum = scan.checksum;
            SecurityCheck = scan.securityCheck;
            // The scan's bool flag is stored as 1 or 0 in the int column; GetImages turns any
            // non-zero value back into true.
            if (scan.InvertImages)
                InvertImages = 1;
            else
                InvertImages = 0;
        }

        /// <summary>
        /// Saves this PersonDocument's 3M scan contents into the database
        /// </summary>
        /// <param name="databaseConnectionFactory"> Factory for creating a connection to the database</param>
        /// <param name="fileName"> Name of the 3M scan file to save</param>
        internal void SaveBlob(IDatabaseConnectionFactory databaseConnectionFactory, string fileName)
        {
            // The file opens with FileMode.Open, so a missing file throws before anything is
            // written; both the stream and the connection are disposed when the method returns.
            using var connection = databaseConnectionFactory.CreateConnection();
            using var fileStream = new FileStream(fileName, FileMode.Open);
            fileStream.Position = 0;

            // The filter uses PersonDocumentGuid, which stays Guid.Empty on a new record until
            // SetParameters assigns one, so the blob targets the saved row only after that step.
            SqlUtils.SaveBlob(connection,
                    null,
                    PersonDocument.TableName,
                    "OriginalDoc",
                    "WHERE PersonDocuments.PersonDocumentGuid = '" + this.PersonDocumentGuid.ToString() + "'",
                    fileStream);
        }

        /// <summary>
        /// Retrieves this PersonDocument's 3M scan contents from the database
        /// </summary>
        /// <param name="databaseConnectionFactory"> Factory for creating a connection to the database</param>
        /// <returns> File contents of the 3M scan</returns>
        internal FileStreamTemp ReadBlob(IDatabaseConnectionFactory databaseConnectionFactory)
        {
            // The connection is disposed as soon as this method returns, after LoadBlob has
            // produced the returned stream.
            using var connection = databaseConnectionFactory.CreateConnection();
            return (SqlUtils.LoadBlob(connection,
                    null,
                    PersonDocument.TableName,
                    "OriginalDoc",
                    "WHERE PersonDocuments.PersonDocumentGuid = '" + this.PersonDocumentGuid.ToString() + "'"));
        }

        /// <summary>
        /// Retrieves the images stored in this PersonDocument's 3M scan
        /// </summary>
        /// <param name="databaseConnectionFactory"> Factory for creating a connection to the database</param>
        /// <returns> List of images stored in PersonDocument's 3M scan</returns>
        public List<Image> GetImages(IDatabaseConnectionFactory databaseConnectionFactory)
        {
            // Lookup order: merged images first, then the local scan file while the record is new,
            // otherwise the blob stored in the database.
            var scan = new _3MScanHolder();

            // images found by merging two PersonDocument scans
            if (mergeImages != null)
                return mergeImages;

            // PersonDocument still loading
            if (IsNew)
            {
                // Unsaved documents have no stored blob yet, so originalFileName must point at the
                // scan file by this point.
                scan.LoadFromZip(originalFileName);
                scan.InvertImages = InvertImages != 0;
                return scan.GetImages(false, false);
            }
            // PersonDocument was loaded from database
            else
            {
                using FileStreamTemp file_content = ReadBlob(databaseConnectionFactory);
                // The stream is rewound before LoadFromZip reads it from the start.
                file_content.Position = 0;
                scan.LoadFromZip(file_content);
                scan.InvertImages = InvertImages != 0;
                return scan.GetImages(false, false);
            }
        }

        public string originalFileName { get; set; } = null;

        /// <summary>
        /// Merges another PersonDocument's contents and scan images into this PersonDocument
        /// </summary>
        /// <param name="document"> PersonDocument scan to merge into this one</param>
        /// <param name="databaseConnectionFactory"> Factory for creating a connection to the database</param>
        internal void Merge(PersonDocument document, IDatabaseConnectionFactory databaseConnectionFactory)
        {
            // Each text field is combined by MergeString, so duplicates and UNKNOWN markers are
            // dropped instead of repeated.
            FirstName = MergeString(this.FirstName, document.FirstName);
            MiddleName = MergeString(this.MiddleName, document.MiddleName);
            LastName = MergeString(this.LastName, document.LastName);
            BirthDate = MergeString(this.BirthDate, document.BirthDate);
            ExpiryDate = MergeString(this.ExpiryDate, document.ExpiryDate);
            IssueDate = MergeString(this.IssueDate, document.IssueDate);
            DocumentType = MergeString(this.DocumentType, document.DocumentType);
            DocumentNumber = MergeString(this.DocumentNumber, document.DocumentNumber);
            Address = MergeString(this.Address, document.Address);
            City = MergeString(this.City, document.City);
            State = MergeString(this.State, document.State);
            ZipCode = MergeString(this.ZipCode, document.ZipCode);
            HairColor = MergeString(this.HairColor, document.HairColor);
            EyeColor = MergeString(this.EyeColor, document.EyeColor);
            Height = MergeString(this.Height, document.Height);
            Weight = MergeString(this.Weight, document.Weight);
            // Checksum keeps the lower value of the two documents and SecurityCheck the higher.
            Checksum = Math.Min(this.Checksum, document.Checksum);
            SecurityCheck = Math.Max(this.SecurityCheck, document.SecurityCheck);
            // The images collected come from each document's GetImages, which has already applied
            // that document's inversion. The stored flag is cleared for the merged result.
            if (mergeImages == null)
                mergeImages = GetImages(databaseConnectionFactory);
            // Must follow the GetImages call above, which reads InvertImages; clearing the flag
            // first would load this document's own images without their inversion.
            InvertImages = 0;

            // Covers a null result from GetImages so the append below always has a list; on a
            // second Merge the existing list is kept and extended.
            if (mergeImages == null)
                mergeImages = new List<Image>();
            // The other document's GetImages applies its own merged list or inversion, so its
            // images arrive ready to show.
            mergeImages.AddRange(document.GetImages(databaseConnectionFactory));
        }

        /// <summary>
        /// Merges visible details from List of strings or string
        /// </summary>
        /// <param name="string1"> List of strings 1</param>
        /// <param name="string2"> List of strings 2</param>
        /// <returns> Merged list of strings/string. Omits duplicates and unknowns.</returns>
        private string MergeString(string string1, string string2)
        {
            // Rules: UNKNOWN text counts as empty, an empty side yields the other, a
            // case-insensitive match or containment keeps s1, and anything else is joined with ",
            // ".
            var s1 = string1;
            var s2 = string2;

            // Contains is called before any null check, so a null argument throws here; the string
            // tracks start as "", which avoids that.
            if (s1.Contains("UNKNOWN"))
                s1 = "";
            if (s2.Contains("UNKNOWN"))
                s2 = "";

            if (string.IsNullOrEmpty(s1))
                return s2;
            if (string.IsNullOrEmpty(s2))
                return s1;
            // Trimmed, case-insensitive match keeps the first value, e.g. "JOHN" and "john " gives
            // "JOHN".
            if (s1.Trim().Equals(s2.Trim(), StringComparison.OrdinalIgnoreCase))
                return s1;
            // This containment test is case-sensitive, e.g. "ANN MARIE" and "MARIE" gives "ANN
            // MARIE", while "ANN MARIE" and "marie" falls through to "ANN MARIE, marie".
            if (s1.Trim().Contains(s2.Trim()))
                return s1;
            return s1 + ", " + s2;
        }
    }
}
