/*
 * Holds one person record with its alert fields and converts it between objects, an XML document
 * and a MIME multipart text that bundles HTML, that XML and JPEG images. ToXml writes the entity's
 * scalar fields plus the non-deleted names, aliases, keywords, groups and destinations from an
 * ISinChildren, and SetPropretiesFromXml reads the same element names back, adding children to the
 * supplied collections. ToMhtString builds its HTML part with ToHtmlString and its XML part with
 * ToXmlString, then appends base64 image parts whose file names match the HTML image sources. The
 * SetPropertiesFrom methods split such text with MhtHelper and pass its XML to
 * SetPropretiesFromXml. Dates and counters use DateTime.MinValue and int.MinValue as "not set"
 * markers, which the writer omits and the reader restores, and a set of alert-number helpers
 * formats and parses reply numbering.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Globalization;
using System.IO;
using System.Net;

using System.Xml;
using Renronia;
using VideoCapture;
using GalnoBex.Utils;
using System.Windows.Forms;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// Mutable record implementing ISinEntity. Each property is a plain field accessor except
    /// SinDate, which derives from UTCSinDate when that is set, and the alert-number display and
    /// sort properties, which combine SinAlertNumber, ReplyCount and OriginalSinAlertNumber. The
    /// static members take any ISinEntity, so they work through the interface rather than these
    /// fields.
    /// </summary>
    public class SinEntity : ISinEntity
    {
        /// <summary>
        /// New records start as patrons. SetPropretiesFromXml and Clear reset to this same value
        /// when no PersonType is given.
        /// </summary>
        private PersonType personType = PersonType.Patron;

        private bool isCid = false;
        private string race = "";
        private string gender = "";
        private string height = "";
        private string weight = "";
        private string hairColor = "";
        private string eyeColor = "";
        private string identification = "";
        private string vehicle = "";
        private string history = "";
        /// <summary>
        /// A new instance is credited to the local customer. Clear, by contrast, empties both
        /// creator fields rather than restoring these defaults.
        /// </summary>
        private string personCreatedByCustomerCode = Person.LocalCustomerCode;
        private string personCreatedByCustomerId = Person.LocalCustomerId.ToString();
        private string personId = "";    // guid
        private string category = "";
        private string comment = "";
        /// <summary>
        /// DateTime.MinValue marks a date as unset throughout the class: ToXml writes a date
        /// element only when the value is greater than MinValue.
        /// </summary>
        private DateTime lastUpdate = DateTime.MinValue;

        /// <summary>
        /// -1 means no alert number. SinAlertNumberForDisplay shows an empty string for any value
        /// of zero or below, and the XML reader falls back to -1 when the element is missing.
        /// </summary>
        private int sinAlertNumber = -1;
        private string sinStatusId = "";
        private string sinStatusName = "";
        private string sinOriginId = "";
        private string sinOriginName = "";
        private string sinDescription = "";
        private string sinPurge = "";
        private string sinAnonymous = "";

        /// <summary>
        /// sinDate is returned as stored only while utcSinDate is MinValue. Once a UTC value is
        /// set, the SinDate getter overwrites it on every read.
        /// </summary>
        private DateTime sinDate = DateTime.MinValue;
        private DateTime utcSinDate = DateTime.MinValue;

        private string occurrenceType = "";
        private string occurrenceNotes = "";
        private DateTime occurrenceDate = DateTime.MinValue;

        /// <summary>
        /// MinValue means no known birth date. ToXml then writes an empty ActualDateOfBirth and no
        /// top-level DOB for the person.
        /// </summary>
        private DateTime dob = DateTime.MinValue;

        /// <summary>
        /// The writer uses this for SINDateDT and UTC, and the reader uses it in its ParseExact
        /// calls, so both sides must change together. Writing with the invariant culture keeps the
        /// digits fixed whatever the machine's culture.
        /// </summary>
        public const string SINDateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// int.MinValue means the reply count was never set. ToXml omits ReplyCount in that case,
        /// and the reader restores int.MinValue when the element is absent. Only a value above zero
        /// marks the record as a reply.
        /// </summary>
        private int replyCount = int.MinValue;

        /// <summary>
        /// Only consulted when replyCount is above zero. It then becomes the number shown after the
        /// Re prefix and the sort key.
        /// </summary>
        private int originalSinAlertNumber = int.MinValue;


        public PersonType PersonType
        {
            get { return personType; }
            set { personType = value; }
        }

        public bool IsCid
        {
            get { return isCid; }
            set { isCid = value; }
        }

        public string Race
        {
            get { return race; }
            set { race = value; }
        }

        public string Gender
        {
            get { return gender; }
            set { gender = value; }
        }

        public string Height
        {
            get { return height; }
            set { height = value; }
        }

        public string Weight
        {
            get { return weight; }
            set { weight = value; }
        }

        public string HairColor
        {
            get { return hairColor; }
            set { hairColor = value; }
        }

        public string EyeColor
        {
            get { return eyeColor; }
            set { eyeColor = value; }
        }

        public string Identification
        {
            get { return identification; }
            set { identification = value; }
        }

        public string Vehicle
        {
            get { return vehicle; }
            set { vehicle = value; }
        }

        public string History
        {
            get { return history; }
            set { history = value; }
        }

        public string PersonCreatedByCustomerCode
        {
            get { return personCreatedByCustomerCode; }
            set { personCreatedByCustomerCode = value; }
        }

        public string PersonCreatedByCustomerId
        {
            get { return personCreatedByCustomerId; }
            set { personCreatedByCustomerId = value; }
        }

        public string PersonId
        {
            get { return personId; }
            set { personId = value; }
        }

        public string Category
        {
            get { return category; }
            set { category = value; }
        }

        public string Comment
        {
            get { return comment; }
            set { comment = value; }
        }

        public DateTime LastUpdate
        {
            get { return lastUpdate; }
            set { lastUpdate = value; }
        }

        public int SinAlertNumber
        {
            get { return sinAlertNumber; }
            set { sinAlertNumber = value; }
        }

        public string SinStatusId
        {
            get { return sinStatusId; }
            set { sinStatusId = value; }
        }

        public string SinStatusName
        {
            get { return sinStatusName; }
            set { sinStatusName = value; }
        }

        public string SinOriginId
        {
            get { return sinOriginId; }
            set { sinOriginId = value; }
        }

        public string SinOriginName
        {
            get { return sinOriginName; }
            set { sinOriginName = value; }
        }

        public string SinDescription
        {
            get { return sinDescription; }
            set { sinDescription = value; }
        }

        public string SinPurge
        {
            get { return sinPurge; }
            set { sinPurge = value; }
        }

        public string SinAnonymous
        {
            get { return sinAnonymous; }
            set { sinAnonymous = value; }
        }

        /// <summary>
        /// When UTCSinDate is set, the getter converts it to local time and stores the result in
        /// sinDate, so a value written through the setter is replaced on the next read until
        /// UTCSinDate returns to MinValue. DateTime.ToLocalTime treats an Unspecified kind as UTC,
        /// which covers the values parsed from the UTC element, and leaves a Local kind unchanged.
        /// </summary>
        public DateTime SinDate
        {
            get
            {
                if (utcSinDate != DateTime.MinValue)
                {
                    sinDate = utcSinDate.ToLocalTime();
                }
                return sinDate;
            }
            set { sinDate = value; }
        }

        /// <summary>
        /// Written to XML as the UTC element in SINDateTimeFormat. SetPropretiesFromXml loads it
        /// after SINDate and SINDateDT, so for this class it decides what SinDate returns after a
        /// read.
        /// </summary>
        public DateTime UTCSinDate
        {
            get { return utcSinDate; }
            set { utcSinDate = value; }
        }

        public string OccurrenceType
        {
            get { return occurrenceType; }
            set { occurrenceType = value; }
        }

        public string OccurrenceNotes
        {
            get { return occurrenceNotes; }
            set { occurrenceNotes = value; }
        }

        public DateTime OccurrenceDate
        {
            get { return occurrenceDate; }
            set { occurrenceDate = value; }
        }

        public DateTime DOB
        {
            get { return dob; }
            set { dob = value; }
        }

        public int ReplyCount
        {
            get { return replyCount; }
            set { replyCount = value; }
        }

        public int OriginalSinAlertNumber
        {
            get { return originalSinAlertNumber; }
            set { originalSinAlertNumber = value; }
        }

        /// <summary>
        /// Adds the record's own alert number in brackets for replies. For example, ReplyCount 1,
        /// OriginalSinAlertNumber 123 and SinAlertNumber 456 give "Re: 123 (456)". For non-replies
        /// the result equals SinAlertNumberForDisplay.
        /// </summary>
        public string SinAlertNumberForDisplayBoth
        {
            get
            {
                if (replyCount > 0)
                {
                    return SinAlertNumberForDisplay + " (" + sinAlertNumber.ToString() + ")";
                }
                else
                {
                    return SinAlertNumberForDisplay;
                }
            }
        }

        /// <summary>
        /// A reply is shown by its original alert number, with a prefix that depends on the count.
        /// A record that is not a reply shows its own number, or an empty string when that number
        /// is zero or negative.
        /// </summary>
        public string SinAlertNumberForDisplay
        {
            get
            {
                if (replyCount > 0)
                {
                    // Counts 1 and 2 spell the prefix out. From 3 on, the count is written after
                    // Re: 5 replies to 123 gives "Re5: 123", a form GetReplyCountFromDisplay
                    // parses back.
                    string text = originalSinAlertNumber.ToString();
                    if( replyCount == 1 )
                    {
                        text = "Re: " + text;
                    }
                    else if( replyCount == 2 )
                    {
                        text = "Re: Re: " + text;
                    }
                    else
                    {
                        text = "Re" + replyCount.ToString() + ": " + text;
                    }
                    return text;
                }
                else if( sinAlertNumber > 0 )
                {
                    return sinAlertNumber.ToString();
                }
                // Reached when ReplyCount is unset (int.MinValue), zero or negative and
                // SinAlertNumber is at most zero, which includes the default -1.
                return "";
            }
        }

        /// <summary>
        /// Inverse of SinAlertNumberForDisplay: returns the reply count and puts the original alert
        /// number in the out parameter, which stays -1 when it cannot be parsed. Empty input, or
        /// text without Re, returns 0.
        /// </summary>
        public static int GetReplyCountFromDisplay(string sinAlertDisplay, out int originalSinAlertNumber)
        {
            originalSinAlertNumber = -1;

            if( string.IsNullOrEmpty( sinAlertDisplay ))
            {
                return 0;
            }

            if (!sinAlertDisplay.Contains("Re"))
            {
                return 0;
            }

            // Splitting on Re, colon and space with empty entries removed leaves only the number
            // tokens. "Re: Re: 123" gives [123], and "Re5: 123" gives [5, 123].
            string[] textParts = sinAlertDisplay.Split(new string[] { "Re", ":", " " }, StringSplitOptions.RemoveEmptyEntries);
            // For the Re: forms the first token is the original number. When nothing is left after
            // splitting, indexing throws, the exception is swallowed and the out value stays -1.
            try
            {
                originalSinAlertNumber = int.Parse(textParts[0]);
            }
            catch (Exception)
            {
            }

            // Re: Re: must be tested before Re:, because it also contains Re:. The bracketed form
            // "Re: 123 (456)" splits to [123, (456)], keeps 123 as the original and returns 1 at
            // the next check.
            if (sinAlertDisplay.Contains("Re: Re:"))
            {
                return 2;
            }
            if (sinAlertDisplay.Contains("Re:"))
            {
                return 1;
            }
            // Re with at most one token and no colon form, such as a bare "Re", counts as a single
            // reply.
            if (textParts.Length < 2)
            {
                return 1;
            }

            // Numbered form: for "Re5: 123" the count 5 is returned and 123 replaces the out
            // value. If either token is not an integer the method returns 1, and the out value
            // keeps whatever the earlier parse set; "Re5: abc" leaves it at 5.
            try
            {
                int sinAlertNumber = int.Parse(textParts[0]);
                originalSinAlertNumber = int.Parse(textParts[1]);
                return sinAlertNumber;
            }
            catch (Exception)
            {
                return 1;
            }
        }


        /// <summary>
        /// Replies sort next to the alert they answer by using the original number. Other records
        /// sort by their own number.
        /// </summary>
        public int SinAlertNumberForSort
        {
            get
            {
                if (replyCount > 0)
                {
                    return originalSinAlertNumber;
                }
                return sinAlertNumber;
            }
        }

        /// <summary>
        /// Resets every field for reuse, but not to the field initializer values. The creator code
        /// and id become empty, and LastUpdate and both SIN dates become the current time. Because
        /// utcSinDate is set to UtcNow, the SinDate getter then returns the current local time.
        /// OccurrenceDate and DOB go back to MinValue.
        /// </summary>
        public void Clear()
        {
            personType = PersonType.Patron;

            isCid = false;
            race = "";
            gender = "";
            height = "";
            weight = "";
            hairColor = "";
            eyeColor = "";
            identification = "";
            vehicle = "";
            history = "";
            personCreatedByCustomerCode = "";
            personCreatedByCustomerId = "";
            personId = "";
            category = "";
            comment = "";
            lastUpdate = DateTime.Now;

            sinAlertNumber = -1;
            sinStatusId = "";
            sinStatusName = "";
            sinOriginId = "";
            sinOriginName = "";
            sinDescription = "";
            sinPurge = "";
            sinAnonymous = "";

            sinDate = DateTime.Now;
            utcSinDate = DateTime.UtcNow;

            occurrenceType = "";
            occurrenceNotes = "";
            occurrenceDate = DateTime.MinValue;

            dob = DateTime.MinValue;

            // Set through the properties to the same int.MinValue markers used at construction, so
            // the record is no longer treated as a reply.
            ReplyCount = int.MinValue;
            OriginalSinAlertNumber = int.MinValue;


        }

        /// <summary>
        /// Builds the XML form of a record from an entity and its child collections. In every
        /// collection, children that are DbObjects marked deleted are skipped. The element order is
        /// fixed: names and aliases, person profile, dates of birth, descriptive fields, keywords
        /// and groups, then alert, destination, occurrence and reply fields.
        /// </summary>
        public static XmlDocument ToXml(ISinEntity sinEntity, ISinChildren sinChildren )
        {
            // The document starts from a parsed string that holds the declaration and an empty
            // entity root, and every later element is appended under that root.
            string xml = "<?xml version='1.0' encoding='ISO-8859-1'?>\r\n";
            xml += "<entity>\r\n";
            xml += "</entity>\r\n";

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xml);

            XmlElement root = xmlDoc.DocumentElement;

            XmlElement propertyNode, firstNode, lastNode, middleNode, yearNode, monthNode, dayNode;
            XmlElement yearElement, monthElement, dayElement;

            // Each primary name becomes a Primary element with Last, First and Middle children.
            // The reader looks these children up by name, so their order inside the element does
            // not matter.
            foreach (IName name in sinChildren.PrimaryNames)
            {
                if (name is Renronia.Data.DbObject && (name as Renronia.Data.DbObject).IsDeleted)
                {
                    continue;
                }
                propertyNode = xmlDoc.CreateElement("Primary");

                lastNode = xmlDoc.CreateElement("Last");
                firstNode = xmlDoc.CreateElement("First");
                middleNode = xmlDoc.CreateElement("Middle");
                lastNode.InnerText = name.Last;
                firstNode.InnerText = name.First;
                middleNode.InnerText = name.Middle;
                propertyNode.AppendChild(lastNode);
                propertyNode.AppendChild(firstNode);
                propertyNode.AppendChild(middleNode);

                root.AppendChild(propertyNode);
            }

            // Aliases carry the same three name parts as primary names, plus an optional date when
            // the alias object also implements IDateValue.
            foreach (IName name in sinChildren.Aliases)
            {
                if (name is Renronia.Data.DbObject && (name as Renronia.Data.DbObject).IsDeleted)
                {
                    continue;
                }
                propertyNode = xmlDoc.CreateElement("Alias");

                lastNode = xmlDoc.CreateElement("Last");
                firstNode = xmlDoc.CreateElement("First");
                middleNode = xmlDoc.CreateElement("Middle");
                lastNode.InnerText = name.Last;
                firstNode.InnerText = name.First;
                middleNode.InnerText = name.Middle;

                // An alias date above MinValue is nested as AliasDateOfBirth with numeric Year,
                // Month and Day, and a MinValue date writes nothing. The reader accepts both
                // AliasDOB and AliasDateOfBirth inside Alias.
                if (name is IDateValue)
                {
                    IDateValue dobValue = name as IDateValue;
                    if (dobValue.Value > DateTime.MinValue)
                    {
                        XmlElement dobNode = xmlDoc.CreateElement("AliasDateOfBirth");
                        yearNode = xmlDoc.CreateElement("Year");
                        monthNode = xmlDoc.CreateElement("Month");
                        dayNode = xmlDoc.CreateElement("Day");
                        yearNode.InnerText = dobValue.Value.Year.ToString();
                        monthNode.InnerText = dobValue.Value.Month.ToString();
                        dayNode.InnerText = dobValue.Value.Day.ToString();

                        propertyNode.AppendChild(dobNode);
                        dobNode.AppendChild(yearNode);
                        dobNode.AppendChild(monthNode);
                        dobNode.AppendChild(dayNode);
                    }
                }

                propertyNode.AppendChild(lastNode);
                propertyNode.AppendChild(firstNode);
                propertyNode.AppendChild(middleNode);

                root.AppendChild(propertyNode);
            }

            // Enum and bool values are written with ToString. The reader parses them back through
            // PersonEnums.GetPersonType and bool.Parse.
            propertyNode = xmlDoc.CreateElement("PersonType");
            propertyNode.InnerText = sinEntity.PersonType.ToString();
            root.AppendChild(propertyNode);

            propertyNode = xmlDoc.CreateElement("CID");
            propertyNode.InnerText = sinEntity.IsCid.ToString();
            root.AppendChild(propertyNode);


            propertyNode = xmlDoc.CreateElement("Race");
            propertyNode.InnerText = sinEntity.Race;
            root.AppendChild(propertyNode);

            propertyNode = xmlDoc.CreateElement("Gender");
            propertyNode.InnerText = sinEntity.Gender;
            root.AppendChild(propertyNode);

            XmlElement actualDateOfBirthElement = xmlDoc.CreateElement("ActualDateOfBirth");

            // The person's own date is written twice: as ActualDateOfBirth, which a reader uses
            // when present, and as the first top-level DOB. Appending it before the alias DOB loop
            // keeps it first. When DOB is unset, an empty ActualDateOfBirth is still written so a
            // reader does not take the first alias date as the person's own.
            root.AppendChild(actualDateOfBirthElement);
            // A fresh set of Year, Month and Day elements is created for each parent, because
            // AppendChild moves a node that already has a parent; reusing the first set would
            // empty the DOB element. Only the date part is written, so any time of day is dropped.
            if (sinEntity.DOB > DateTime.MinValue)
            {
                XmlElement aliasDOBParent = xmlDoc.CreateElement("DOB");
                DateTime dateValue = sinEntity.DOB;
                yearElement = xmlDoc.CreateElement("Year");
                monthElement = xmlDoc.CreateElement("Month");
                dayElement = xmlDoc.CreateElement("Day");
                yearElement.InnerText = dateValue.Year.ToString();
                monthElement.InnerText = dateValue.Month.ToString();
                dayElement.InnerText = dateValue.Day.ToString();
                aliasDOBParent.AppendChild(yearElement);
                aliasDOBParent.AppendChild(monthElement);
                aliasDOBParent.AppendChild(dayElement);

                yearElement = xmlDoc.CreateElement("Year");
                monthElement = xmlDoc.CreateElement("Month");
                dayElement = xmlDoc.CreateElement("Day");
                yearElement.InnerText = dateValue.Year.ToString();
                monthElement.InnerText = dateValue.Month.ToString();
                dayElement.InnerText = dateValue.Day.ToString();
                actualDateOfBirthElement.AppendChild(yearElement);
                actualDateOfBirthElement.AppendChild(monthElement);
                actualDateOfBirthElement.AppendChild(dayElement);

                root.AppendChild(aliasDOBParent);
            }

            // foreach casts each alias to IDateValue, so here every entry in Aliases must
            // implement it, unlike the name loop above, which tests first. Each alias date above
            // MinValue becomes another top-level DOB after the person's own. That is the list
            // SetPropretiesFromXml splits back into entity and aliases when no ActualDOB or
            // ActualDateOfBirth element is present.
            foreach (IDateValue dobValue in sinChildren.Aliases)
            {
                if (dobValue is Renronia.Data.DbObject && (dobValue as Renronia.Data.DbObject).IsDeleted)
                {
                    continue;
                }
                if (dobValue.Value > DateTime.MinValue)
                {
                    XmlElement aliasDOBParent = xmlDoc.CreateElement("DOB");
                    DateTime dateValue = dobValue.Value;
                    yearElement = xmlDoc.CreateElement("Year");
                    monthElement = xmlDoc.CreateElement("Month");
                    dayElement = xmlDoc.CreateElement("Day");
                    yearElement.InnerText = dateValue.Year.ToString();
                    monthElement.InnerText = dateValue.Month.ToString();
                    dayElement.InnerText = dateValue.Day.ToString();
                    aliasDOBParent.AppendChild(yearElement);
                    aliasDOBParent.AppendChild(monthElement);
                    aliasDOBParent.AppendChild(dayElement);

                    root.AppendChild(aliasDOBParent);
                }
            }

            // Free-text profile fields are copied as InnerText, which XmlDocument escapes when the
            // document is serialised, so markup characters in them do not break the XML.
            propertyNode = xmlDoc.CreateElement("Height");
            propertyNode.InnerText = sinEntity.Height;
            root.AppendChild(propertyNode);

            propertyNode = xmlDoc.CreateElement("Weight");
            propertyNode.InnerText = sinEntity.Weight;
            root.AppendChild(propertyNode);

            propertyNode = xmlDoc.CreateElement("HairColor");
            propertyNode.InnerText = sinEntity.HairColor;
            root.AppendChild(propertyNode);

            propertyNode = xmlDoc.CreateElement("EyeColor");
            propertyNode.InnerText = sinEntity.EyeColor;
            root.AppendChild(propertyNode);

            propertyNode = xmlDoc.CreateElement("Identification");
            propertyNode.InnerText = sinEntity.Identification;
            root.AppendChild(propertyNode);

            propertyNode = xmlDoc.CreateElement("Vehicle");
            propertyNode.InnerText = sinEntity.Vehicle;
            root.AppendChild(propertyNode);

            propertyNode = xmlDoc.CreateElement("History");
            propertyNode.InnerText = sinEntity.History;
            root.AppendChild(propertyNode);

            // The creator code and id are written whatever their value, empty strings included.
            propertyNode = xmlDoc.CreateElement("CreatedByCustomerCode");
            propertyNode.InnerText = sinEntity.PersonCreatedByCustomerCode;
            root.AppendChild(propertyNode);

            propertyNode = xmlDoc.CreateElement("CreatedByCustomerID");
            propertyNode.InnerText = sinEntity.PersonCreatedByCustomerId;
            root.AppendChild(propertyNode);

            propertyNode = xmlDoc.CreateElement("PersonID");
            propertyNode.InnerText = sinEntity.PersonId;
            root.AppendChild(propertyNode);

            propertyNode = xmlDoc.CreateElement("Category");
            propertyNode.InnerText = sinEntity.Category;
            root.AppendChild(propertyNode);

            // Keywords and groups are repeated sibling elements that carry only a value. The
            // reader turns both back into Keyword objects.
            foreach (IValue keyword in sinChildren.Keywords)
            {
                if (keyword is Renronia.Data.DbObject && (keyword as Renronia.Data.DbObject).IsDeleted)
                {
                    continue;
                }
                propertyNode = xmlDoc.CreateElement("Keyword");
                propertyNode.InnerText = keyword.Value;
                root.AppendChild(propertyNode);
            }

            foreach (IValue group in sinChildren.Groups)
            {
                if (group is Renronia.Data.DbObject && (group as Renronia.Data.DbObject).IsDeleted)
                {
                    continue;
                }
                propertyNode = xmlDoc.CreateElement("Group");
                propertyNode.InnerText = group.Value;
                root.AppendChild(propertyNode);
            }

            propertyNode = xmlDoc.CreateElement("Comment");
            propertyNode.InnerText = sinEntity.Comment;
            root.AppendChild(propertyNode);


            // Only the date of LastUpdate is written. The reader rebuilds it at midnight, so a
            // round trip loses the time of day.
            if (sinEntity.LastUpdate > DateTime.MinValue)
            {
                XmlElement lastUpdateElement = xmlDoc.CreateElement("LastUpdate");
                DateTime dateValue = sinEntity.LastUpdate;
                yearElement = xmlDoc.CreateElement("Year");
                monthElement = xmlDoc.CreateElement("Month");
                dayElement = xmlDoc.CreateElement("Day");
                yearElement.InnerText = dateValue.Year.ToString();
                monthElement.InnerText = dateValue.Month.ToString();
                dayElement.InnerText = dateValue.Day.ToString();
                lastUpdateElement.AppendChild(yearElement);
                lastUpdateElement.AppendChild(monthElement);
                lastUpdateElement.AppendChild(dayElement);

                root.AppendChild(lastUpdateElement);
            }

            // Written even when it is -1, so a record with no alert number reads back as -1.
            propertyNode = xmlDoc.CreateElement("SINAlertNumber");
            propertyNode.InnerText = sinEntity.SinAlertNumber.ToString();
            root.AppendChild(propertyNode);

            // Of the SIN fields, only the status id and the origin id and name follow.
            // SinStatusName, SinDescription, SinPurge and SinAnonymous are not written.
            propertyNode = xmlDoc.CreateElement("SINStatusID");
            propertyNode.InnerText = sinEntity.SinStatusId;
            root.AppendChild(propertyNode);

            propertyNode = xmlDoc.CreateElement("SINOriginID");
            propertyNode.InnerText = sinEntity.SinOriginId;
            root.AppendChild(propertyNode);

            propertyNode = xmlDoc.CreateElement("SINOriginName");
            propertyNode.InnerText = sinEntity.SinOriginName;
            root.AppendChild(propertyNode);

            // SinDate is read through the interface, so for a SinEntity with a UTC value this is
            // the local conversion. Its date goes into SINDate as parts and its full time into
            // SINDateDT, and the reader uses SINDateDT to put the time back onto the SINDate day.
            if (sinEntity.SinDate > DateTime.MinValue)
            {
                XmlElement sinDateElement = xmlDoc.CreateElement("SINDate");
                DateTime dateValue = sinEntity.SinDate;
                yearElement = xmlDoc.CreateElement("Year");
                monthElement = xmlDoc.CreateElement("Month");
                dayElement = xmlDoc.CreateElement("Day");
                yearElement.InnerText = dateValue.Year.ToString();
                monthElement.InnerText = dateValue.Month.ToString();
                dayElement.InnerText = dateValue.Day.ToString();
                sinDateElement.AppendChild(yearElement);
                sinDateElement.AppendChild(monthElement);
                sinDateElement.AppendChild(dayElement);

                root.AppendChild(sinDateElement);

                XmlElement sinDateDtElement = xmlDoc.CreateElement("SINDateDT");
                sinDateDtElement.InnerText = dateValue.ToString(SINDateTimeFormat, CultureInfo.InvariantCulture);
                root.AppendChild(sinDateDtElement);
            }

            // The UTC value is written as stored, in the same fixed format and without a zone
            // marker. The reader knows it is UTC only from the element name.
            if( sinEntity.UTCSinDate > DateTime.MinValue )
            {
                XmlElement utcElement = xmlDoc.CreateElement("UTC");
                DateTime dateValue = sinEntity.UTCSinDate;
                utcElement.InnerText = dateValue.ToString(SINDateTimeFormat, CultureInfo.InvariantCulture);
                root.AppendChild(utcElement);
            }


            // Destinations are written as alternating SINDestinationID and SINDestinationName
            // siblings rather than as grouped elements. The reader pairs them by position in two
            // separate node lists, so every destination must emit both.
            foreach (IDestination sinDestination in sinChildren.Destinations)
            {
                if (sinDestination is Renronia.Data.DbObject && (sinDestination as Renronia.Data.DbObject).IsDeleted)
                {
                    continue;
                }
                propertyNode = xmlDoc.CreateElement("SINDestinationID");
                propertyNode.InnerText = sinDestination.DestinationId;
                root.AppendChild(propertyNode);

                propertyNode = xmlDoc.CreateElement("SINDestinationName");
                propertyNode.InnerText = sinDestination.DestinationName;
                root.AppendChild(propertyNode);
            }

            propertyNode = xmlDoc.CreateElement("OccurrenceType");
            propertyNode.InnerText = sinEntity.OccurrenceType;
            root.AppendChild(propertyNode);

            propertyNode = xmlDoc.CreateElement("OccurrenceNotes");
            propertyNode.InnerText = sinEntity.OccurrenceNotes;
            root.AppendChild(propertyNode);

            if (sinEntity.OccurrenceDate > DateTime.MinValue)
            {
                XmlElement occurrenceDateElement = xmlDoc.CreateElement("OccurrenceDate");
                DateTime dateValue = sinEntity.OccurrenceDate;
                yearElement = xmlDoc.CreateElement("Year");
                monthElement = xmlDoc.CreateElement("Month");
                dayElement = xmlDoc.CreateElement("Day");
                yearElement.InnerText = dateValue.Year.ToString();
                monthElement.InnerText = dateValue.Month.ToString();
                dayElement.InnerText = dateValue.Day.ToString();
                occurrenceDateElement.AppendChild(yearElement);
                occurrenceDateElement.AppendChild(monthElement);
                occurrenceDateElement.AppendChild(dayElement);

                root.AppendChild(occurrenceDateElement);
            }

            // ReplyCount and OriginalSinAlertNumber are written only when set. An XML without them
            // reads back as int.MinValue, and the record is not a reply.
            if (sinEntity.ReplyCount > int.MinValue)
            {
                XmlElement replyElement = xmlDoc.CreateElement("ReplyCount");
                replyElement.InnerText = sinEntity.ReplyCount.ToString();
                root.AppendChild(replyElement);
            }

            if (sinEntity.OriginalSinAlertNumber > int.MinValue)
            {
                XmlElement replyElement = xmlDoc.CreateElement("OriginalSinAlertNumber");
                replyElement.InnerText = sinEntity.OriginalSinAlertNumber.ToString();
                root.AppendChild(replyElement);
            }

            return xmlDoc;
        }


        /// <summary>
        /// Fills the entity from an XML document in the ToXml layout and appends the children it
        /// finds to the caller's collections, which it never clears. A null entity, document or
        /// children argument returns at once with successful false, and successful becomes true
        /// only after every field has been read. Malformed values, such as an invalid day or a CID
        /// that is not a boolean, throw out of the method instead.
        /// </summary>
        public static void SetPropretiesFromXml(ISinEntity sinEntity, ISinChildren sinChildren, XmlDocument doc, out bool successful)
        {
            successful = false;
            if (sinEntity == null)
            {
                return;
            }
            if (doc == null)
            {
                return;
            }

            if (sinChildren == null)
            {
                return;
            }

            // //Primary matches at any depth. Each match yields a Name built from its First,
            // Middle and Last children, in that constructor order.
            foreach (XmlNode primaryNameNode in doc.SelectNodes("//Primary"))
            {
                string first = "";
                string last = "";
                string middle = "";

                XmlUtils.GetNodeText(primaryNameNode.SelectSingleNode("First"), out first);
                XmlUtils.GetNodeText(primaryNameNode.SelectSingleNode("Middle"), out middle);
                XmlUtils.GetNodeText(primaryNameNode.SelectSingleNode("Last"), out last);

                Name primary = new Name(first, middle, last);
                sinChildren.PrimaryNames.Add(primary);
            }

            bool dobLoaded = false;
            // The person's own birth date is looked for first as ActualDOB, then as
            // ActualDateOfBirth. Finding either sets dobLoaded, which later stops the top-level
            // DOB elements from being assigned at all.
            XmlNode firstAliasDobNode = doc.SelectSingleNode("//ActualDOB");
            if (firstAliasDobNode == null)
            {
                firstAliasDobNode = doc.SelectSingleNode("//ActualDateOfBirth");
            }

            if (firstAliasDobNode != null)
            {
                dobLoaded = true;

                // An empty element, as ToXml writes when DOB is unset, clears DOB instead of
                // keeping a previous value. Otherwise Year, Month and Day must form a valid date,
                // or the DateTime constructor throws.
                if (firstAliasDobNode.InnerText != "")
                {
                    int year, month, day;
                    XmlUtils.GetNodeText(firstAliasDobNode, "Year", out year);
                    XmlUtils.GetNodeText(firstAliasDobNode, "Month", out month);
                    XmlUtils.GetNodeText(firstAliasDobNode, "Day", out day);
                    DateValue dateTimeValue = new DateValue();
                    dateTimeValue.Value = new DateTime(year, month, day);
                    sinEntity.DOB = dateTimeValue.Value;
                }
                else
                {
                    sinEntity.DOB = DateTime.MinValue;
                }
            }

            // Aliases are added before the DOB elements further down are handled, so those
            // elements can fill aliases that arrived without a date.
            foreach (XmlNode firstAliasNameNode in doc.SelectNodes("//Alias"))
            {
                string first = "";
                string last = "";
                string middle = "";

                XmlUtils.GetNodeText(firstAliasNameNode.SelectSingleNode("First"), out first);
                XmlUtils.GetNodeText(firstAliasNameNode.SelectSingleNode("Middle"), out middle);
                XmlUtils.GetNodeText(firstAliasNameNode.SelectSingleNode("Last"), out last);

                Name firstAlias = new Name(first, middle, last);
                // Both child names are read. If an alias has both, the AliasDateOfBirth value
                // wins, because each assignment replaces DOB.
                foreach (XmlNode aliasDobNode in firstAliasNameNode.SelectNodes("AliasDOB"))
                {
                    int year, month, day;
                    DateValue dateTimeValue = new DateValue();
                    XmlUtils.GetNodeText(aliasDobNode, "Year", out year);
                    XmlUtils.GetNodeText(aliasDobNode, "Month", out month);
                    XmlUtils.GetNodeText(aliasDobNode, "Day", out day);
                    dateTimeValue.Value = new DateTime(year, month, day);
                    firstAlias.DOB = dateTimeValue.Value;
                }

                foreach (XmlNode aliasDobNode in firstAliasNameNode.SelectNodes("AliasDateOfBirth"))
                {
                    int year, month, day;
                    DateValue dateTimeValue = new DateValue();
                    XmlUtils.GetNodeText(aliasDobNode, "Year", out year);
                    XmlUtils.GetNodeText(aliasDobNode, "Month", out month);
                    XmlUtils.GetNodeText(aliasDobNode, "Day", out day);
                    dateTimeValue.Value = new DateTime(year, month, day);
                    firstAlias.DOB = dateTimeValue.Value;
                }

                sinChildren.Aliases.Add(firstAlias);
            }

            // Each scalar field is first reset to its default and replaced only when GetNodeText
            // reports success, so a missing element never leaves a value from an earlier use of
            // the entity.
            sinEntity.PersonType = PersonType.Patron;
            string partsText;
            // The text is mapped by PersonEnums.GetPersonType. PersonType stays Patron when the
            // element is missing.
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//PersonType"), out partsText))
            {
                sinEntity.PersonType = PersonEnums.GetPersonType(partsText);
            }

            sinEntity.IsCid = false;
            // bool.Parse accepts true or false in any letter case, with surrounding white space,
            // and throws on anything else.
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//CID"), out partsText))
            {
                sinEntity.IsCid = bool.Parse(partsText);
            }


            sinEntity.Race = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//Race"), out partsText))
            {
                sinEntity.Race = partsText;
            }

            sinEntity.Gender = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//Gender"), out partsText))
            {
                sinEntity.Gender = partsText;
            }

            // Runs only when no ActualDOB or ActualDateOfBirth element exists. The top-level DOB
            // elements are walked in document order: the first fills the entity's DOB while it is
            // still MinValue, and each later one goes to an alias. DOB is not reset on this path,
            // so an entity whose DOB is already set sends every DOB element to the aliases.
            // Example: DOB elements A then B, plus one dateless alias implementing IDateValue,
            // give the entity A and that alias B.
            if (!dobLoaded)
            {
                foreach (XmlNode dobNode in doc.SelectNodes("//DOB"))
                {
                    int year, month, day;
                    DateValue dateTimeValue = new DateValue();
                    XmlUtils.GetNodeText(dobNode, "Year", out year);
                    XmlUtils.GetNodeText(dobNode, "Month", out month);
                    XmlUtils.GetNodeText(dobNode, "Day", out day);
                    dateTimeValue.Value = new DateTime(year, month, day);

                    if (sinEntity.DOB == DateTime.MinValue)
                    {
                        sinEntity.DOB = dateTimeValue.Value;
                    }
                    else
                    {
                        // The first alias still at MinValue takes this date. When none is empty,
                        // the date becomes a new nameless alias.
                        bool aliasFound = false;
                        foreach (IName alias in sinChildren.Aliases)
                        {
                            if (alias is IDateValue)
                            {
                                IDateValue dateValue = (IDateValue)alias;
                                if (dateValue.Value == DateTime.MinValue)
                                {
                                    dateValue.Value = dateTimeValue.Value;
                                    aliasFound = true;
                                    break;
                                }
                            }
                        }

                        if (!aliasFound)
                        {
                            Name aliasName = new Name("", "", "");
                            aliasName.DOB = dateTimeValue.Value;
                            sinChildren.Aliases.Add(aliasName);
                        }

                    }
                }
            }

            sinEntity.Height = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//Height"), out partsText))
            {
                sinEntity.Height = partsText;
            }

            sinEntity.Weight = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//Weight"), out partsText))
            {
                sinEntity.Weight = partsText;
            }

            sinEntity.HairColor = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//HairColor"), out partsText))
            {
                sinEntity.HairColor = partsText;
            }

            sinEntity.EyeColor = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//EyeColor"), out partsText))
            {
                sinEntity.EyeColor = partsText;
            }

            sinEntity.Identification = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//Identification"), out partsText))
            {
                sinEntity.Identification = partsText;
            }

            sinEntity.Vehicle = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//Vehicle"), out partsText))
            {
                sinEntity.Vehicle = partsText;
            }

            sinEntity.History = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//History"), out partsText))
            {
                sinEntity.History = partsText;
            }

            sinEntity.PersonCreatedByCustomerCode = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//CreatedByCustomerCode"), out partsText))
            {
                sinEntity.PersonCreatedByCustomerCode = partsText;
            }

            sinEntity.PersonCreatedByCustomerId = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//CreatedByCustomerID"), out partsText))
            {
                sinEntity.PersonCreatedByCustomerId = partsText;
            }

            sinEntity.PersonId = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//PersonID"), out partsText))
            {
                sinEntity.PersonId = partsText;
            }

            sinEntity.Category = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//Category"), out partsText))
            {
                sinEntity.Category = partsText;
            }

            // Every Keyword element yields an entry, even one whose text could not be read, which
            // then gets an empty value.
            foreach (XmlNode keywordNode in doc.SelectNodes("//Keyword"))
            {
                Keyword keyword = new Keyword();
                keyword.Value = "";
                if (XmlUtils.GetNodeText(keywordNode, out partsText))
                {
                    keyword.Value = partsText;
                }
                sinChildren.Keywords.Add(keyword);
            }

            // Groups are stored as Keyword objects as well, with the same empty-value rule.
            foreach (XmlNode keywordNode in doc.SelectNodes("//Group"))
            {
                Keyword value = new Keyword();
                value.Value = "";
                if (XmlUtils.GetNodeText(keywordNode, out partsText))
                {
                    value.Value = partsText;
                }
                sinChildren.Groups.Add(value);
            }

            // A SINDescription element is appended to the comment after a blank line, and the
            // result is trimmed. With an empty Comment the value is just the description, and
            // without either element Comment ends up empty.
            sinEntity.Comment = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//Comment"), out partsText))
            {
                sinEntity.Comment = partsText;
            }

            if( XmlUtils.GetNodeText(doc.SelectSingleNode("//SINDescription"), out partsText))
            {
                sinEntity.Comment += "\r\n\r\n" + partsText;
            }
            sinEntity.Comment = sinEntity.Comment.Trim();

            // Year, Month and Day are read without checking that they exist, so the element must
            // hold all three as a valid date.
            XmlNode lastUpdateNode = doc.SelectSingleNode("//LastUpdate");
            sinEntity.LastUpdate = DateTime.MinValue;
            if (lastUpdateNode != null)
            {
                int year, month, day;
                XmlUtils.GetNodeText(lastUpdateNode, "Year", out year);
                XmlUtils.GetNodeText(lastUpdateNode, "Month", out month);
                XmlUtils.GetNodeText(lastUpdateNode, "Day", out day);
                sinEntity.LastUpdate = new DateTime(year, month, day);
            }

            // An absent or unreadable alert number leaves -1, the same marker the field starts
            // with.
            int sinAlertNumber = 0;
            sinEntity.SinAlertNumber = -1;
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//SINAlertNumber"), out sinAlertNumber))
            {
                sinEntity.SinAlertNumber = sinAlertNumber;
            }

            sinEntity.SinStatusId = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//SINStatusID"), out partsText))
            {
                sinEntity.SinStatusId = partsText;
            }


            sinEntity.SinOriginId = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//SINOriginID"), out partsText))
            {
                sinEntity.SinOriginId = partsText;
            }

            sinEntity.SinOriginName = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//SINOriginName"), out partsText))
            {
                sinEntity.SinOriginName = partsText;
            }

            // SinStatusName and SinAnonymous are left as they were, since no element is read for
            // them.
            sinEntity.SinPurge = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//SINPurge"), out partsText))
            {
                sinEntity.SinPurge = partsText;
            }

            // UTCSinDate is cleared together with SinDate before either is read. For a SinEntity,
            // a leftover UTC value would make the SinDate getter in the SINDateDT step below
            // return the converted UTC date instead of the day just parsed.
            XmlNode sinDateNode = doc.SelectSingleNode("//SINDate");
            sinEntity.SinDate = DateTime.MinValue;
            sinEntity.UTCSinDate = DateTime.MinValue;
            if (sinDateNode != null)
            {
                int year, month, day;
                XmlUtils.GetNodeText(sinDateNode, "Year", out year);
                XmlUtils.GetNodeText(sinDateNode, "Month", out month);
                XmlUtils.GetNodeText(sinDateNode, "Day", out day);
                sinEntity.SinDate = new DateTime(year, month, day);
            }

            // ParseExact with the shared format throws on any other layout, though surrounding
            // white space is allowed. With no SINDate the parsed value is used whole. Otherwise
            // its hour, minute and second are added to the SINDate day: a day at midnight plus
            // 14:05:30 gives that day at 14:05:30.
            XmlNode sinDateDtNode = doc.SelectSingleNode("//SINDateDT");
            if (sinDateDtNode != null)
            {
                string dateString = sinDateDtNode.InnerText;
                IFormatProvider culture = new System.Globalization.CultureInfo("en-US", true);
                DateTime sinDateTime = DateTime.ParseExact(dateString, SINDateTimeFormat, culture, DateTimeStyles.AllowWhiteSpaces);
                if (sinEntity.SinDate == DateTime.MinValue)
                {
                    sinEntity.SinDate = sinDateTime;
                }
                else
                {
                    sinEntity.SinDate = sinEntity.SinDate.AddHours(sinDateTime.Hour);
                    sinEntity.SinDate = sinEntity.SinDate.AddMinutes(sinDateTime.Minute);
                    sinEntity.SinDate = sinEntity.SinDate.AddSeconds(sinDateTime.Second);
                }
            }

            // Read last among the dates. The parsed value has kind Unspecified, which the
            // SinEntity getter treats as UTC, so from here on SinDate returns this time converted
            // to local rather than the SINDate value.
            XmlNode utcNode = doc.SelectSingleNode("//UTC");
            if (utcNode != null)
            {
                string dateString = utcNode.InnerText;
                IFormatProvider culture = new System.Globalization.CultureInfo("en-US", true);
                DateTime sinDateTime = DateTime.ParseExact(dateString, SINDateTimeFormat, culture, DateTimeStyles.AllowWhiteSpaces);
                sinEntity.UTCSinDate = sinDateTime;
            }


            // IDs and names are paired by index. With three IDs and two names, the third
            // destination gets its ID but no name from this document, and names beyond the ID
            // count are ignored.
            XmlNodeList sinDestinationIds = doc.SelectNodes("//SINDestinationID");
            XmlNodeList sinDestinationNames = doc.SelectNodes("//SINDestinationName");

            for (int i = 0; i < sinDestinationIds.Count; i++)
            {
                XmlNode node = sinDestinationIds[i];
                Destination sinDestination = new Destination();
                sinDestination.DestinationId = "";
                if (XmlUtils.GetNodeText(node, out partsText))
                {
                    sinDestination.DestinationId = partsText;
                }

                if (sinDestinationNames.Count > i)
                {
                    XmlNode nameNode = sinDestinationNames[i];
                    sinDestination.DestinationName = "";
                    if (XmlUtils.GetNodeText(nameNode, out partsText))
                    {
                        sinDestination.DestinationName = partsText;
                    }
                }

                sinChildren.Destinations.Add(sinDestination);
            }

            sinEntity.OccurrenceType = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//OccurrenceType"), out partsText))
            {
                sinEntity.OccurrenceType = partsText;
            }

            sinEntity.OccurrenceNotes = "";
            if (XmlUtils.GetNodeText(doc.SelectSingleNode("//OccurrenceNotes"), out partsText))
            {
                sinEntity.OccurrenceNotes = partsText;
            }

            // Same date-only layout as in ToXml, and an absent element means MinValue.
            XmlNode occurrenceDateNode = doc.SelectSingleNode("//OccurrenceDate");
            sinEntity.OccurrenceDate = DateTime.MinValue;
            if (occurrenceDateNode != null)
            {
                int year, month, day;
                XmlUtils.GetNodeText(occurrenceDateNode, "Year", out year);
                XmlUtils.GetNodeText(occurrenceDateNode, "Month", out month);
                XmlUtils.GetNodeText(occurrenceDateNode, "Day", out day);
                sinEntity.OccurrenceDate = new DateTime(year, month, day);
            }

            // Absent elements restore the int.MinValue markers, matching ToXml, which writes these
            // only when set.
            XmlNode repliesNode = doc.SelectSingleNode("//ReplyCount");
            sinEntity.ReplyCount = int.MinValue;
            if (repliesNode != null)
            {
                int replies = 0;
                XmlUtils.GetNodeText(repliesNode, out replies);
                sinEntity.ReplyCount = replies;
            }

            XmlNode originalSinAlertNumberNode = doc.SelectSingleNode("//OriginalSinAlertNumber");
            sinEntity.OriginalSinAlertNumber = int.MinValue;
            if (originalSinAlertNumberNode != null)
            {
                int replies = 0;
                XmlUtils.GetNodeText(originalSinAlertNumberNode, out replies);
                sinEntity.OriginalSinAlertNumber = replies;
            }

            successful = true;
        }


        /// <summary>
        /// Serialises through ToXml, sets PreserveWhitespace before OuterXml is taken, and passes
        /// the text through MhtHelper.ToBackwardXmlString. The result is the XML part that
        /// ToMhtString embeds.
        /// </summary>
        public static string ToXmlString(ISinEntity sinEntity, ISinChildren sinChildren  )
        {
            XmlDocument xmlDocument = SinEntity.ToXml(sinEntity, sinChildren );

            xmlDocument.PreserveWhitespace = true;
            return MhtHelper.ToBackwardXmlString(xmlDocument.OuterXml);
        }

        /// <summary>
        /// Produces the HTML part of the MIME text. Attribute equals signs are written as =3D
        /// because ToMhtString declares this part quoted-printable, so the text is valid HTML only
        /// after that decoding. imageSrcs supplies the file names used as image sources, and these
        /// must match the Content-Location of the image parts.
        /// </summary>
        public static string ToHtmlString(ISinEntity sinEntity, ISinChildren sinChildren, List<String> imageSrcs)
        {
            int columnCount = 3;
            int imageWidth = 200;


            // The title uses the first entry of PrimaryNames, or Unknown when the list is empty.
            IName primaryName = null;
            if (sinChildren.PrimaryNames.Count > 0)
            {
                primaryName = sinChildren.PrimaryNames[0];
            }

            string html = "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\">\r\n";

            html += "<HTML><HEAD>\r\n  <TITLE>";
            if (primaryName == null)
            {
                html += "Unknown";
            }
            else
            {
                html += WebUtility.HtmlEncode(Name.ToString(primaryName, true));
                Name.ToString(primaryName, true);
            }
            html += "</TITLE>\r\n";

            html += "  <style TYPE=3D\"text/css\">\r\n";
            html += "  <!--\r\n";
            html += "    .sectiontable { align: center; margin: 0px; padding: 0px; border: 0px; border-spacing: 0px; border-collapse: collapse; width: 600px; }\r\n";
            html += "    .sectionrow   { padding: 0px; border-top: 1px solid black; }\r\n";
            html += "    .section      { padding: 0px; border-top: 1px solid black; font-family: Verdana, Arial, Helvetica, sans-serif; font-weight: 900; font-size: 15px; color: #606060; }\r\n";
            html += "    .itemheading  { font-family: Verdana, Arial, Helvetica, sans-serif; font-weight: 400; font-size: 10px; color: #000000; width: 70px; }\r\n";
            html += "    .item         { font-family: Verdana, Arial, Helvetica, sans-serif; font-weight: 900; font-size: 14px; color: #000000; }\r\n";
            html += "    .primaryname  { font-family: Verdana, Arial, Helvetica, sans-serif; font-weight: 900; font-size: 20px; color: #000000; }\r\n";
            html += "  -->\r\n";
            html += "  </style>\r\n";
            html += "</HEAD>\r\n";
            html += "<BODY>\r\n";

            // Images are laid out three per row at 200 pixels wide. colMod counts the cells
            // placed: a row opens when it is a multiple of three and closes after every third
            // cell. The while loop pads the last row with empty cells, so four images give one
            // full row, then a row with one image and two empty cells. No images give a table with
            // no rows.
            html += "<table>\r\n";
            int colMod = 0;
            foreach (string imageSrc in imageSrcs)
            {
                if (colMod % columnCount == 0)
                {
                    html += "    <TR>\r\n";
                }
                html += "      <TD><IMG width=3D\"" + imageWidth + "\" src=3D\"file://" + imageSrc + "\"></TD>\r\n";
                if ((colMod + 1) % columnCount == 0)
                {
                    html += "    </TR>\r\n";
                }
                colMod++;
            }
            while (colMod % columnCount != 0)
            {
                html += "      <TD></TD>\r\n";
                colMod++;
                if (colMod % columnCount == 0)
                {
                    html += "    </TR>\r\n";
                }
            }
            html += "</table><br>\r\n";
            // The details table has one row per section, each holding a heading cell and a nested
            // table of label and value rows.
            html += "\r\n<table class=3D\"sectiontable\">\r\n";


            html += "  <tr class=3D\"sectionrow\">\r\n";
            html += "    <td class=3D\"section\" width=3D\"175\" valign=3D\"top\">Names</td>\r\n";
            html += "    <td class=3D\"section\"><table>";

            // Names, aliases, keywords, groups and destinations skip deleted DbObjects the same
            // way ToXml does, and all free text is HTML-encoded.
            foreach (IName name in sinChildren.PrimaryNames)
            {
                if (name is Renronia.Data.DbObject && (name as Renronia.Data.DbObject).IsDeleted)
                {
                    continue;
                }
                html += "\r\n";
                html += "  <tr><td class=3D\"itemheading\" align=3D\"right\">Primary: </td><td class=3d\"primaryname\">" + WebUtility.HtmlEncode(Name.ToString(name, true)) + "</td></tr>            \r\n";
            }

            foreach (IName name in sinChildren.Aliases)
            {
                if (name is Renronia.Data.DbObject && (name as Renronia.Data.DbObject).IsDeleted)
                {
                    continue;
                }
                html += "\r\n";
                html += "  <tr><td class=3D\"itemheading\" align=3D\"right\">Alias: </td><td class=3d\"primaryname\">" + WebUtility.HtmlEncode(Name.ToString(name, true)) + "</td></tr>            \r\n";
            }

            html += "\r\n    </table></td>\r\n";
            html += "  </tr>\r\n";

            // Profile shows only race, gender, hair colour and eye colour. Height, weight and the
            // other text fields do not appear in the HTML.
            html += "  <tr class=3D\"sectionrow\">\r\n";
            html += "    <td class=3D\"section\" width=3D\"175\" valign=3D\"top\">Profile</td>\r\n";
            html += "    <td class=3D\"section\"><table>\r\n";
            html += "      <tr><td class=3D\"itemheading\" align=3D\"right\">Race: </td><td class=3d\"item\">" + WebUtility.HtmlEncode(sinEntity.Race) + "</td></tr>\r\n";
            html += "      <tr><td class=3D\"itemheading\" align=3D\"right\">Gender: </td><td class=3d\"item\">" + WebUtility.HtmlEncode(sinEntity.Gender) + "</td></tr>\r\n";
            html += "      <tr><td class=3D\"itemheading\" align=3D\"right\">Hair Color: </td><td class=3d\"item\">" + WebUtility.HtmlEncode(sinEntity.HairColor) + "</td></tr>\r\n";
            html += "      <tr><td class=3D\"itemheading\" align=3D\"right\">Eye Color: </td><td class=3d\"item\">" + WebUtility.HtmlEncode(sinEntity.EyeColor) + "</td></tr>\r\n";
            html += "    </table></td>\r\n";
            html += "  </tr>\r\n";


            html += "  <tr class=3D\"sectionrow\">\r\n";
            html += "    <td class=3D\"section\" width=3D\"175\" valign=3D\"top\">Keywords</td>\r\n";
            html += "    <td class=3D\"section\"><table>";
            foreach (IValue keyword in sinChildren.Keywords)
            {
                if (keyword is Renronia.Data.DbObject && (keyword as Renronia.Data.DbObject).IsDeleted)
                {
                    continue;
                }
                html += "\r\n";
                html += "  <tr><td class=3D\"itemheading\" align=3D\"right\">Keyword: </td><td class=3d\"primaryname\">" + WebUtility.HtmlEncode(keyword.Value) + "</td></tr>            \r\n";
            }
            html += "\r\n    </table></td>\r\n";
            html += "  </tr>\r\n";

            html += "    <tr class=3D\"sectionrow\">\r\n";
            html += "    <td class=3D\"section\" width=3D\"175\" valign=3D\"top\">Groups</td>\r\n";
            html += "    <td class=3D\"section\"><table>";
            foreach (IValue keyword in sinChildren.Groups)
            {
                if (keyword is Renronia.Data.DbObject && (keyword as Renronia.Data.DbObject).IsDeleted)
                {
                    continue;
                }
                html += "\r\n";
                html += "  <tr><td class=3D\"itemheading\" align=3D\"right\">Group: </td><td class=3d\"primaryname\">" + WebUtility.HtmlEncode(keyword.Value) + "</td></tr>            \r\n";
            }
            html += "\r\n    </table></td>\r\n";
            html += "  </tr>\r\n";

            html += "  <tr class=3D\"sectionrow\">\r\n";
            html += "    <td class=3D\"section\" width=3D\"175\" valign=3D\"top\">Record</td>\r\n";
            html += "    <td class=3D\"section\"><table>\r\n";
            // The Record section shows only the comment.
            html += "      <tr><td class=3D\"itemheading\" align=3D\"right\">Comment: </td><td class=3d\"item\">" + WebUtility.HtmlEncode(sinEntity.Comment) + "</td></tr>\r\n";
            html += "    </table></td>\r\n";
            html += "  </tr>\r\n";


            html += "  <tr class=3D\"sectionrow\">\r\n";
            html += "    <td class=3D\"section\" width=3D\"175\" valign=3D\"top\">SIN Message</td>\r\n";
            html += "    <td class=3D\"section\"><table>\r\n";
            // The alert number and the dates are written without encoding. Both date rows show
            // SinDate in the current culture's default format, time included.
            html += "      <tr><td class=3D\"itemheading\" align=3D\"right\">Alert #: </td><td class=3d\"item\">" + sinEntity.SinAlertNumber.ToString() + "</td></tr>\r\n";
            html += "      <tr><td class=3D\"itemheading\" align=3D\"right\">Status: </td><td class=3d\"item\">" + WebUtility.HtmlEncode(sinEntity.SinStatusId) + "</td></tr>\r\n";
            html += "      <tr><td class=3D\"itemheading\" align=3D\"right\">Origin: </td><td class=3d\"item\">" + WebUtility.HtmlEncode(sinEntity.SinOriginName) + "</td></tr>\r\n";
            html += "      <tr><td class=3D\"itemheading\" align=3D\"right\">Date: </td><td class=3d\"item\">" + sinEntity.SinDate.ToString() + "</td></tr>\r\n";
            html += "      <tr><td class=3D\"itemheading\" align=3D\"right\">SIN Date Time: </td><td class=3d\"item\">" + sinEntity.SinDate.ToString() + "</td></tr>\r\n";
            html += "    </table></td>\r\n";
            html += "  </tr>\r\n";

            html += "  <tr class=3D\"sectionrow\">\r\n";
            html += "    <td class=3D\"section\" width=3D\"175\" valign=3D\"top\">SIN Destination</td>\r\n";
            html += "    <td class=3D\"section\"><table>\r\n";

            // Destinations are numbered from 1, counting only those not deleted, so the numbers
            // stay consecutive.
            int i = 0;

            foreach (IDestination destination in sinChildren.Destinations)
            {
                if (destination is Renronia.Data.DbObject && (destination as Renronia.Data.DbObject).IsDeleted)
                {
                    continue;
                }
                i++;
                html += "\r\n";
                html += "      <tr><td class=3D\"itemheading\" align=3D\"right\">";
                html += "     " + i.ToString() + ". : </td><td class=3d\"item\">" + WebUtility.HtmlEncode(destination.DestinationName) + "</td></tr>\r\n";
            }

            html += "\r\n    </table></td>\r\n";
            html += "  </tr>\r\n";


            html += "</table>\r\n";

            html += "<br>\r\n";

            html += "</BODY>\r\n";
            html += "<HEAD>\r\n";
            html += "  <META HTTP-EQUIV=3D\"Pragma\" CONTENT=3D\"no-cache\">\r\n";
            html += "  <META HTTP-EQUIV=3D\"Expires\" CONTENT=3D\"-1\">\r\n";
            html += "</HEAD>\r\n";
            html += "</HTML>\r\n";
            html += "\r\n";
            return html;
        }

        /// <summary>
        /// Overload that encodes the images at JPEG quality 90.
        /// </summary>
        public static string ToMhtString(ISinEntity sinEntity, ISinChildren sinChildren, List<Image> images, bool privateCategory)
        {
            return ToMhtString(sinEntity, sinChildren, images, privateCategory, 90);

        }

        /// <summary>
        /// Assembles the MIME multipart/related text in order: a header block, the HTML part from
        /// ToHtmlString, the XML part from ToXmlString with a PrivateCategory header, then one
        /// base64 part per non-null image. The body ends with the boundary followed by two dashes.
        /// Exceptions from image encoding propagate to the caller.
        /// </summary>
        public static string ToMhtString(ISinEntity sinEntity, ISinChildren sinChildren, List<Image> images, bool privateCategory, int imageQuality)
        {
            int noCount = 0;
            int noCount1 = 0;


            string boundryText = "----=_NextPart_VCIV"; // unique word
            List<string> srcList = new List<string>();
            string mhtData;
            int i;
            string primaryName = "Unknown";
            if (sinChildren.PrimaryNames.Count > 0)
            {
                primaryName = Name.ToString( sinChildren.PrimaryNames[0] );
            }
            // One source name is made per index, null images included, so srcList[i] always names
            // images[i]. i=0 gives JPG00.JPG and i=12 gives JPG012.JPG.
            for (i = 0; i < images.Count; i++)
            {
                srcList.Add("JPG0" + i.ToString() + ".JPG");
            }

            // Subject carries the first primary name, or Unknown, while the From and X-MimeOLE
            // headers are fixed text.
            mhtData = "";
            mhtData += "From: <Created by Visual Casino 8>\r\n";
            mhtData += "Subject: ";
            mhtData += primaryName + "\r\n";
            // The Date header uses DateTime.Now in the current culture's format.
            mhtData += "Date: ";
            mhtData += DateTime.Now.ToString() + "\r\n";
            mhtData += "MIME-Version: 1.0\r\n";
            mhtData += "Content-Type: multipart/related;\r\n";
            mhtData += "\ttype=\"text/html\";\r\n";
            mhtData += "\tboundary=\"" + boundryText + "\"\r\n";

            // The header declares the boundary without leading dashes. From here on boundryText
            // holds the delimiter form with two dashes prepended, which starts each part.
            boundryText = "--" + boundryText;


            mhtData += "X-MimeOLE: Produced By VCVI\r\n";
            mhtData += "\r\n";
            mhtData += "This is a multi-part message in MIME format.\r\n";
            mhtData += "\r\n";

            mhtData += boundryText + "\r\n";


            mhtData += "Content-Type: text/html;\r\n";

            mhtData += "\tcharset=\"utf-8\"\r\n";

            mhtData += "Content-Transfer-Encoding: quoted-printable\r\n";
            mhtData += "Content-Location: file://\r\n";
            mhtData += "\r\n";

            // The HTML from ToHtmlString already carries =3D escapes, matching the
            // quoted-printable encoding declared for this part. The source names passed in are the
            // same ones used for Content-Location below.
            mhtData += "=EF=BB=BF" + SinEntity.ToHtmlString(sinEntity, sinChildren, srcList) + "\r\n";


            mhtData += boundryText + "\r\n";

            // The XML part carries a PrivateCategory header of TRUE or FALSE, followed by the
            // blank line that ends the part headers.
            mhtData += "Content-Type: text/xml\r\n";
            if (privateCategory)
            {
                mhtData += "PrivateCategory: TRUE\r\n\r\n";
            }
            else
            {
                mhtData += "PrivateCategory: FALSE\r\n\r\n";
            }

            mhtData += SinEntity.ToXmlString(sinEntity,  sinChildren) + "\r\n\r\n";


            // first make a loose estimate of the size of the message
            long estimatedMessageSize = 0;
            foreach( Image image in images )
            {
                if (image != null)
                {
                    long imageSize = image.Size.Height * image.Size.Width;
                    estimatedMessageSize += imageSize;
                    estimatedMessageSize += imageSize / 3;
                    estimatedMessageSize += 300;   // this will turn into over 400 bytes after base 64 encoding
                }
            }

            estimatedMessageSize += mhtData.Length;
            estimatedMessageSize += 2000;   // we may not calculate the above quite correctily, so use a margin

            try
            {
                for (i = 0; i < images.Count; i++)
                {
                    // A null image is counted and skipped, producing no part. Its name in srcList
                    // is not reused by the next image.
                    Image image = images[i];
                    if (image == null)
                    {
                        noCount++;
                        continue;
                    }

                    // The image is copied into a Bitmap that is encoded and then disposed, so the
                    // caller's Image is not disposed here.
                    using (Bitmap bitmap = new Bitmap(image))
                    {
                        using (MemoryStream ms = Capture_ImageToStreamJpg.ImageToStreamJpg(bitmap, imageQuality))
                        {
                            ms.Position = 0;
                            Byte[] imageBytes = ms.ToArray();
                            ms.Close();

                            // Encoded-Length and CRC are both computed over the raw JPEG bytes,
                            // not the base64 text.
                            string encodedData = Convert.ToBase64String(imageBytes);

                            mhtData += boundryText + "\r\n";
                            mhtData += "Content-Type: image/jpg\r\n";
                            mhtData += "Content-Transfer-Encoding: base64\r\n";
                            // Tag, when present, must be a string, because it is cast directly. It
                            // is written as the ImageNumber header.
                            if (image.Tag != null)
                            {
                                mhtData += "ImageNumber:" + (string)image.Tag + "\r\n";
                            }
                            mhtData += "Content-Location: file://" + srcList[i] + "\r\n";
                            mhtData += "Encoded-Length: " + imageBytes.Length.ToString() + "\r\n";
                            long crc = Checksum.GetChecksum(imageBytes);
                            mhtData += "CRC: " + crc.ToString() + "\r\n\r\n";
                            mhtData += encodedData + "\r\n";
                            mhtData += "\r\n";

                        }
                    }
                }

                // The final boundary, with two trailing dashes, closes the multipart body.
                mhtData += (String)("\r\n" + boundryText + "--");
            }
            catch (Exception ex)
            {
                throw ex;
            }

            if (noCount > 0)
            {
                string warningText = noCount.ToString() + " of " + images.Count.ToString() + " images failed to load when generating MHT data for record";
            }
            if (noCount1 > 0)
            {
                string warningText = noCount1.ToString() + " of " + images.Count.ToString() + " templates failed to load when generating MHT data for record";
            }


            return mhtData;
        }


        /// <summary>
        /// Same layout as the Image overload, but each image is fetched through ImageRef.GetImage
        /// and encoded through the one-argument ImageToStreamJpg call, which takes no quality
        /// parameter. GetImage is called twice per ref, once per pass, and each result is disposed
        /// here in a finally block.
        /// </summary>
        public static string ToMhtString(ISinEntity sinEntity, ISinChildren sinChildren, List<ImageRef> images, bool privateCategory)
        {
            int noCount = 0;
            int noCount1 = 0;


            string boundryText = "----=_NextPart_VCIV"; // unique word
            List<string> srcList = new List<string>();
            string mhtData;
            int i;
            string primaryName = "Unknown";
            if (sinChildren.PrimaryNames.Count > 0)
            {
                primaryName = Name.ToString(sinChildren.PrimaryNames[0]);
            }
            for (i = 0; i < images.Count; i++)
            {
                srcList.Add("JPG0" + i.ToString() + ".JPG");
            }

            mhtData = "";
            mhtData += "From: <Created by Visual Casino 8>\r\n";
            mhtData += "Subject: ";
            mhtData += primaryName + "\r\n";
            mhtData += "Date: ";
            mhtData += DateTime.Now.ToString() + "\r\n";
            mhtData += "MIME-Version: 1.0\r\n";
            mhtData += "Content-Type: multipart/related;\r\n";
            mhtData += "\ttype=\"text/html\";\r\n";
            mhtData += "\tboundary=\"" + boundryText + "\"\r\n";

            boundryText = "--" + boundryText;


            mhtData += "X-MimeOLE: Produced By VCVI\r\n";
            mhtData += "\r\n";
            mhtData += "This is a multi-part message in MIME format.\r\n";
            mhtData += "\r\n";

            mhtData += boundryText + "\r\n";


            mhtData += "Content-Type: text/html;\r\n";

            mhtData += "\tcharset=\"utf-8\"\r\n";

            mhtData += "Content-Transfer-Encoding: quoted-printable\r\n";
            mhtData += "Content-Location: file://\r\n";
            mhtData += "\r\n";

            mhtData += "=EF=BB=BF" + SinEntity.ToHtmlString(sinEntity, sinChildren, srcList) + "\r\n";


            mhtData += boundryText + "\r\n";

            mhtData += "Content-Type: text/xml\r\n";
            if (privateCategory)
            {
                mhtData += "PrivateCategory: TRUE\r\n\r\n";
            }
            else
            {
                mhtData += "PrivateCategory: FALSE\r\n\r\n";
            }

            mhtData += SinEntity.ToXmlString(sinEntity, sinChildren ) + "\r\n\r\n";


            // first make a loose estimate of the size of the message
            long estimatedMessageSize = 0;
            foreach (ImageRef imageRef in images)
            {
                // The image is fetched only to measure it and is disposed straight away in the
                // finally block.
                Image image = imageRef.GetImage();
                try
                {
                    if (image != null)
                    {
                        long imageSize = image.Size.Height * image.Size.Width;
                        estimatedMessageSize += imageSize;
                        estimatedMessageSize += imageSize / 3;
                        estimatedMessageSize += 300;   // this will turn into over 400 bytes after base 64 encoding
                    }
                }
                finally
                {
                    if (image != null)
                    {
                        image.Dispose();
                    }
                    image = null;
                }
            }

            estimatedMessageSize += mhtData.Length;
            estimatedMessageSize += 2000;   // we may not calculate the above quite correctily, so use a margin

            try
            {
                for (i = 0; i < images.Count; i++)
                {
                    ImageRef imageRef = images[i];
                    // Fetched again for encoding. The finally block disposes it, and it also runs
                    // when the null check continues the loop.
                    Image image = imageRef.GetImage();
                    try
                    {
                        if (image == null)
                        {
                            noCount++;
                            continue;
                        }

                        {
                            MemoryStream ms = Capture_ImageToStreamJpg.ImageToStreamJpg(image);
                            ms.Position = 0;
                            Byte[] imageBytes = ms.ToArray();
                            ms.Close();

                            string encodedData = Convert.ToBase64String(imageBytes);

                            mhtData += boundryText + "\r\n";
                            mhtData += "Content-Type: image/jpg\r\n";
                            mhtData += "Content-Transfer-Encoding: base64\r\n";
                            if (imageRef.Tag != null)
                            {
                                mhtData += "ImageNumber:" + (string)imageRef.Tag + "\r\n";
                            }
                            mhtData += "Content-Location: file://" + srcList[i] + "\r\n";
                            mhtData += "Encoded-Length: " + imageBytes.Length.ToString() + "\r\n";
                            long crc = Checksum.GetChecksum(imageBytes);
                            mhtData += "CRC: " + crc.ToString() + "\r\n\r\n";
                            mhtData += encodedData + "\r\n";
                            mhtData += "\r\n";

                        }
                    }
                    finally
                    {
                        if (image != null)
                        {
                            image.Dispose();
                        }
                        image = null;
                    }
                }

                mhtData += (String)("\r\n" + boundryText + "--");
            }
            catch (Exception ex)
            {
                throw ex;
            }

            if (noCount > 0)
            {
                string warningText = noCount.ToString() + " of " + images.Count.ToString() + " images failed to load when generating MHT data for record";
            }
            if (noCount1 > 0)
            {
                string warningText = noCount1.ToString() + " of " + images.Count.ToString() + " templates failed to load when generating MHT data for record";
            }


            return mhtData;
        }

        /// <summary>
        /// Reads a whole MIME text. MhtHelper splits it into sections and rebuilds the XML part;
        /// SetPropretiesFromXml then fills the entity and children and sets successful. The decoded
        /// images are appended to images when that list is not null, and their titles are
        /// discarded.
        /// </summary>
        public static void SetPropertiesFromMht(ISinEntity sinEntity, ISinChildren sinChildren, List<Image> images, StringBuilder mhtData, out bool successful)
        {
            List<StringBuilder> sections = MhtHelper.ToSections(mhtData);
            try
            {
                XmlDocument xmlDocument = MhtHelper.ToXml(sections);

                SetPropretiesFromXml(sinEntity, sinChildren, xmlDocument, out successful);

                if (images != null)
                {
                    List<string> titles;
                    images.AddRange(MhtHelper.GetImageList(sections, out titles));
                }
            }
            finally
            {
                // Each section entry is set to null in finally, which drops the list's references
                // to the section texts once reading ends or fails.
                for (int i = 0; i < sections.Count; i++)
                {
                    sections[i] = null;

                }
            }
        }

        /// <summary>
        /// Variant that returns image references instead of decoded images and appends their titles
        /// to imageTitles, which must therefore be non-null whenever images is. The success flag
        /// from SetPropretiesFromXml is not reported to the caller.
        /// </summary>
        public static void SetPropertiesFromMhtImageRef(ISinEntity sinEntity, ISinChildren sinChildren, List<ImageRef> images, List<String> imageTitles, StringBuilder mhtData)
        {
            List<StringBuilder> sections = MhtHelper.ToSections(mhtData);
            try
            {
                XmlDocument xmlDocument = MhtHelper.ToXml(sections);

                bool successful;
                SetPropretiesFromXml(sinEntity, sinChildren, xmlDocument, out successful);

                if (images != null)
                {
                    List<string> titles;
                    images.AddRange(MhtHelper.GetImageRefList(sections, out titles, 0));
                    imageTitles.AddRange(titles);
                }

            }
            finally
            {
                for (int i = 0; i < sections.Count; i++)
                {
                    sections[i] = null;

                }
            }
        }
    }
}
