/*
 * Represents a lost and found disposition record stored in the LostAndFounds table through the
 * DbObject base, together with the LostItem and FoundItem that one joined query reads into it.
 * Combined properties merge the two items' texts, and LostAndFoundType tells whether a loaded row
 * is a disposition, an unattached lost item or an unattached found item. Saving gives a record not
 * yet in the database an LNF number in BeforeSave, writes its fields through AddFieldValues and
 * then stores search tags. Deleting hands the items to ClearLostAndFoundGuid and removes notes,
 * attachments, incident links and tags on the same transaction. The ToHtml overloads chain from a
 * connection to fetched notes and incidents and then to a finished HTML string.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// class to represent a lost and found record.
    /// </summary>
    public class LostAndFound : DbObject, ISelectQuery, ITagable
    {
        private string lostAndFoundNumber;

        private DispositionVenue dispositionVenue;

        private string description;

        private string loggedBy;
        private string verifiedBy;
        private DateTime dateResolved;

        private string returnedTo;
        private string returnedBy;

        private string donatedTo;

        private Guid userGuid;

        public LostAndFound()
        {
            // Clear runs first and sets the field defaults; the table and ID column names are set
            // after it, and the record is marked modified and not in the database so it counts as
            // unsaved.
            this.Clear();
            IsModified = true;
            InDatabase = false;
            tableName = "LostAndFounds";
            recordIDFieldName = "LostAndFoundGuid";
        }

        /// <summary>
        /// These start as empty items and are not reset by Clear; SetPropertiesWithReader fills
        /// them from the same row as the record.
        /// </summary>
        private LostItem lostItem = new LostItem();
        private FoundItem foundItem = new FoundItem();

        /// <summary>
        /// Joins the non-empty parts with single spaces and skips null or empty ones. Example:
        /// ("Wallet", "", "Black", "Leather") gives "Wallet Black Leather", and all empty parts
        /// give "".
        /// </summary>
        public static string GetItemDescription(string itemType, string itemMake, string itemColor, string itemDescription)
        {
            string ret = "";
            string prefix = "";
            if (!string.IsNullOrEmpty(itemType))
            {
                ret += prefix + itemType;
                prefix = " ";
            }
            if (!string.IsNullOrEmpty(itemMake))
            {
                ret += prefix + itemMake;
                prefix = " ";
            }
            if (!string.IsNullOrEmpty(itemColor))
            {
                ret += prefix + itemColor;
                prefix = " ";
            }
            if (!string.IsNullOrEmpty(itemDescription))
            {
                ret += prefix + itemDescription;
                prefix = " ";
            }
            return ret;
        }

        public string Entity { get { return "Lost and Found"; } }

        public string DisplayDescription
        {
            get
            {
                // Uses the record's own Description field here, not the merged ItemDescription.
                return DisplayLostAndFoundNumber + ": Item = " + LostAndFound.GetItemDescription(this.ItemType, this.ItemMake, this.ItemColor, this.Description) + ", Venue = " + VenueToDisplay(DispositionVenue);
            }
        }

        public LostItem LostItem
        {
            get { return lostItem; }
            set { lostItem = value; }
        }

        public FoundItem FoundItem
        {
            get { return foundItem; }
            set { foundItem = value; }
        }

        public LostAndFoundType LostAndFoundType
        {
            get
            {
                // Checks run in order: a record GUID wins over a lost item, which wins over a
                // found item, so a row with a disposition and both items reports Disposition.
                if (!this.LostAndFoundGuid.Equals(Guid.Empty))
                {
                    return LostAndFoundType.Disposition;
                }
                if (!this.LostItem.LostItemGuid.Equals(Guid.Empty))
                {
                    return LostAndFoundType.Lost;
                }
                if (!this.FoundItem.FoundItemGuid.Equals(Guid.Empty))
                {
                    return LostAndFoundType.Found;
                }
                return LostAndFoundType.None;
            }
            set { }
        }

        public bool IsLostItem
        {
            get
            {
                // A record with its own GUID is a disposition, so it is never reported as a bare
                // lost item even when a lost item is attached.
                if (!this.LostAndFoundGuid.Equals(Guid.Empty))
                {
                    return false;
                }
                return !this.LostItem.LostItemGuid.Equals(Guid.Empty);
            }
        }

        public bool IsFoundItem
        {
            get
            {
                // Same precedence as IsLostItem, applied to the found item.
                if (!this.LostAndFoundGuid.Equals(Guid.Empty))
                {
                    return false;
                }
                return !this.FoundItem.FoundItemGuid.Equals(Guid.Empty);
            }
        }

        public string LostAndFoundNumber
        {
            get { return lostAndFoundNumber; }
            set { lostAndFoundNumber = value; }
        }

        public string DisplayLostAndFoundNumber
        {
            get
            {
                // Lists the record, lost item and found item numbers that are present, separated
                // by ", ". Example: record "LNF-7", lost number "A1" and no found number give
                // "LNF-7, A1".
                string ret = "";
                string prefix = "";
                if (!string.IsNullOrEmpty(this.LostAndFoundNumber))
                {
                    ret += prefix + this.LostAndFoundNumber;
                    prefix = ", ";
                }
                if (!string.IsNullOrEmpty(this.lostItem.LostItemNumber))
                {
                    ret += prefix + this.lostItem.LostItemNumber;
                    prefix = ", ";
                }
                if (!string.IsNullOrEmpty(this.foundItem.FoundItemNumber))
                {
                    ret += prefix + this.foundItem.FoundItemNumber;
                    prefix = ", ";
                }
                return ret;
            }
        }

        public DispositionVenue DispositionVenue
        {
            get { return dispositionVenue; }
            set { dispositionVenue = value; }
        }

        public DispositionVenue ParseVenue(string value)
        {
            try
            {
                // Any parse failure, including null, an empty string or an unknown name, gives
                // DispositionVenue.None; the stored text is the member name written by
                // AddFieldValues.
                return (DispositionVenue)Enum.Parse(typeof(DispositionVenue), value);
            }
            catch
            {
                return DispositionVenue.None;
            }
        }

        public static string VenueToDisplay(DispositionVenue venue)
        {
            // Values outside the named members, such as an integer cast to the enum, return
            // "Unknown".
            switch (venue)
            {
                case DispositionVenue.None:
                    return "None";
                case DispositionVenue.ReturnedToOwner:
                    return "Returned to Owner";
                case DispositionVenue.ShippedToOwner:
                    return "Shipped to Owner";
                case DispositionVenue.Donated:
                    return "Donated";
                case DispositionVenue.Destroyed:
                    return "Destroyed";
                case DispositionVenue.Evidence:
                    return "Submitted for Evidence";
                default:
                    return "Unknown";
            }
        }
        /// <summary>
        /// If either side is null or empty, the other is returned untrimmed; otherwise both are
        /// trimmed and merged. Example: " Blue" and "blue " give "Blue", while "Red" and "Blue"
        /// give "Red, Blue".
        /// </summary>
        private string CombineStrings(string str1, string str2)
        {
            if (string.IsNullOrEmpty(str1))
            {
                return str2;
            }
            if (string.IsNullOrEmpty(str2))
            {
                return str1;
            }
            if (str1.Trim().Equals(str2.Trim(), StringComparison.InvariantCultureIgnoreCase))
            {
                return str1.Trim();
            }
            return str1.Trim() + ", " + str2.Trim();
        }
        /// <summary>
        /// Each property merges the lost item's value with the found item's value, putting the lost
        /// item's first.
        /// </summary>
        public string ItemType { get { return this.CombineStrings(this.lostItem.ItemType, this.foundItem.ItemType); } }
        public string ItemColor { get { return this.CombineStrings(this.lostItem.ItemColor, this.foundItem.ItemColor); } }
        public string ItemMake { get { return this.CombineStrings(this.lostItem.ItemMake, this.foundItem.ItemMake); } }
        public string ItemDescription { get { return this.CombineStrings(this.lostItem.Description, this.foundItem.Description); } }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public string LoggedBy
        {
            get { return loggedBy; }
            set { loggedBy = value; }
        }

        public string VerifiedBy
        {
            get { return verifiedBy; }
            set { verifiedBy = value; }
        }

        public DateTime DateResolved
        {
            get { return dateResolved; }
            set { dateResolved = value; }
        }

        public string ReturnedTo
        {
            get { return returnedTo; }
            set { returnedTo = value; }
        }

        public string ReturnedBy
        {
            get { return returnedBy; }
            set { returnedBy = value; }
        }

        public string DonatedTo
        {
            get { return donatedTo; }
            set { donatedTo = value; }
        }

        public Guid UserGuid
        {
            get { return userGuid; }
            set { userGuid = value; }
        }

        /// <summary>
        /// The record GUID is the base RecordID, so setting either one changes both.
        /// </summary>
        public Guid LostAndFoundGuid
        {
            get { return RecordID; }
            set { RecordID = value; }
        }

        /// <summary>
        ///Resets all the properties in this class (desctructive). 
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            // Clear resets only this record's own fields; the attached LostItem and FoundItem keep
            // their values.
            LostAndFoundGuid = Guid.Empty;
            
            lostAndFoundNumber = "";
            description = "";
            DispositionVenue = DispositionVenue.None;

            loggedBy = "";
            verifiedBy = "";
            dateResolved = DateTime.MinValue;

            returnedTo = "";
            returnedBy = "";

            donatedTo = "";

            userGuid = Guid.Empty;

        }

        protected override void BeforeSave(DbConnection con, DbTransaction tx)
        {
            if (!InDatabase)
            {
                // Only a record not yet in the database gets a number, read from the counter named
                // LostAndFoundNumber on the same transaction; a counter value of 42 gives
                // "LNF-42". An update keeps the number the record already has.
                LostAndFoundNumber = "LNF-" + SQLUtils.GetNextAutoInc(con, tx, "LostAndFoundNumber").ToString();
            }
        }

        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);

            // Column names here match the ones SetPropertiesWithReader reads; the venue is stored
            // as its enum name so that ParseVenue can read it back.
            values.AddFieldValue("lostAndFoundNumber", lostAndFoundNumber);
            values.AddFieldValue("dispositionVenue", dispositionVenue.ToString());
            values.AddFieldValue("description", description);
            values.AddFieldValue("loggedBy", loggedBy);
            values.AddFieldValue("verifiedBy", verifiedBy);
            values.AddFieldValue("dateResolved", dateResolved);
            values.AddFieldValue("returnedTo", returnedTo);
            values.AddFieldValue("returnedBy", returnedBy);
            values.AddFieldValue("donatedTo", donatedTo);
            values.AddFieldValue("userGuid", userGuid);
        }

        /// <summary>
        /// Delete all the children objects (if any) when deleting the record. 
        /// </summary>
        protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            // The items are not deleted here; each is passed to ClearLostAndFoundGuid on the same
            // transaction.
            if (this.LostItem != null)
            {
                this.LostItem.ClearLostAndFoundGuid(con, tx);
            }
            if (this.foundItem != null)
            {
                this.FoundItem.ClearLostAndFoundGuid(con, tx);
            }

            // Child rows in the notes, attachments and incident link tables are removed by the
            // record GUID, all inside tx, so a rollback restores them together with the record.
            using (DbCommand cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM LostAndFoundNotes WHERE LostAndFoundNotes.LostAndFoundGUID = " + SQLUtils.ToQuotedString(LostAndFoundGuid);
                cmd.ExecuteNonQuery();
            }

            using (DbCommand cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM LostAndFoundAttachments WHERE LostAndFoundAttachments.LostAndFoundGUID = " + SQLUtils.ToQuotedString(LostAndFoundGuid);
                cmd.ExecuteNonQuery();
            }

            using (DbCommand cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM LostAndFoundIncidents WHERE LostAndFoundIncidents.LostAndFoundGUID = " + SQLUtils.ToQuotedString(LostAndFoundGuid);
                cmd.ExecuteNonQuery();
            }

            // Tags are removed last, keyed by the same GUID that SaveChildren saves them under.
            TagSaver.DeleteTags(con, tx, LostAndFoundGuid);
        }

        public static string GetPropertiesSelectFrom()
        {
            // The FULL JOINs keep lost items and found items that have no LostAndFounds row. A
            // missing record leaves LostAndFounds.LostAndFoundGuid NULL, and NULL never equals
            // anything, so an unattached lost item and an unattached found item always come back
            // on separate rows.
            return @"SELECT LostAndFounds.*
, " + LostItem.GetSelectList() + @"
, " + FoundItem.GetSelectList() + @"
FROM LostAndFounds
FULL JOIN LostItems
ON LostItems.LostAndFoundGuid = LostAndFounds.LostAndFoundGuid
FULL JOIN FoundItems
ON FoundItems.LostAndFoundGuid = LostAndFounds.LostAndFoundGuid
";
        }

        public string SelectQuery { get { return GetPropertiesSelectFrom(); } }

        public override void SetPropertiesWithReader(System.Data.Common.DbDataReader reader)
        {
            // The base reads its own columns first; then this record's columns and both items are
            // read from the same row, so the reader needs the columns that GetPropertiesSelectFrom
            // selects.
            base.SetPropertiesWithReader(reader);
            lostAndFoundNumber = SQLUtils.ReadString(reader, "lostAndFoundNumber");
            dispositionVenue = ParseVenue(SQLUtils.ReadString(reader, "dispositionVenue"));
            description = SQLUtils.ReadString(reader, "description");
            loggedBy = SQLUtils.ReadString(reader, "loggedBy");
            verifiedBy = SQLUtils.ReadString(reader, "verifiedBy");
            dateResolved = SQLUtils.ReadDateTime(reader, "dateResolved");
            returnedTo = SQLUtils.ReadString(reader, "returnedTo");
            returnedBy = SQLUtils.ReadString(reader, "returnedBy");
            donatedTo = SQLUtils.ReadString(reader, "donatedTo");
            userGuid = SQLUtils.ReadGuid(reader, "userGuid");

            this.lostItem.SetProperties(reader);
            this.foundItem.SetPropertiesWithReader(reader);
        }

        protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            // Base children are saved before tags; the tags carry DisplayDescription, the entity
            // name and GetDateTimes as they stand at save time.
            base.SaveChildren(con, tx, commitChanges);

            TagSaver.SaveTags(GetTags(), con, tx, DisplayDescription, Entity, GetDateTimes(), LostAndFoundGuid);
        }

        public List<DateTime> GetDateTimes()
        {
            // The order is DateResolved, then the lost item's DateReported, then the found item's
            // DateFound; DateResolved is added even when it is still DateTime.MinValue from Clear.
            List<DateTime> ret = new List<DateTime>();
            ret.Add(this.DateResolved);
            if (this.LostItem != null)
            {
                ret.Add(this.LostItem.DateReported);
            }
            if (this.foundItem != null)
            {
                ret.Add(this.FoundItem.DateFound);
            }
            return ret;
        }

                public string ToHtml(string incidentHtml, string noteHtml, bool includeHtmlBodyTag)
        {
            // Only the number and Description are HTML-encoded here; incidentHtml and noteHtml are
            // appended exactly as given.
            string html = @"<h1 style='font: 14pt arial;background-color: black; color: white;font-weight: bold;'>" + System.Web.HttpUtility.HtmlEncode(LostAndFoundNumber) + @"</h1>

                <h2 style='font: 14pt arial;font-weight: bold;border-bottom: 1px solid black;'>Lost and Found Details</h2>
                <table style='font: 12pt arial;width: 100%;'>
                    <tr>";

            html += @"
                    </tr>
                    <tr>
                        <td style='font-weight: bold;vertical-align: top;'>Description:</td>
                        <td>" + System.Web.HttpUtility.HtmlEncode(Description) + @"</td>
                    </tr>
                </table>";

            html += incidentHtml;

            html += noteHtml;

            // When includeHtmlBodyTag is false, the result has no html, head or body wrapper.
            if (includeHtmlBodyTag)
            {
                html = @"<html>
                    <head>
                    </head>
                    <body>" + html + @"
                    </body>
                </html>";
            }
            return html;
        }

                public string ToHtml(List<object> incidents, List<object> notes, bool includeHtmlBodyTag)
        {
            // Both lists are rendered to HTML strings first, and this overload then delegates to
            // the string overload.
            string incidentHtml = Incident.ToHtml(incidents, false);

            string noteHtml = Note.ToHtml(notes, false);

            return ToHtml(incidentHtml, noteHtml, includeHtmlBodyTag);
        }

        public string ToHtml(DbConnection connection, DbTransaction trans, bool includeHtmlBodyTag)
        {
            // Notes and incidents are both read on the caller's connection and transaction before
            // anything is rendered.
            List<object> notes = GetNotes(connection, trans);

            List<object> incidents = GetIncidents(connection, trans);

            return ToHtml(incidents, notes, includeHtmlBodyTag);
        }

        public List<object> GetNotes(DbConnection connection, DbTransaction trans)
        {
            // Notes are matched by this record's GUID and ordered by creation date, oldest first.
            List<object> notes = GetList<LostAndFoundNote>(connection, trans,
LostAndFoundNote.GetPropertiesSelectFrom() + @"
WHERE LostAndFoundNotes.LostAndFoundGUID = " + SQLUtils.ToQuotedString(LostAndFoundGuid) + @"
ORDER BY LostAndFoundNotes.CreationDate");
            
            return notes;
        }

        public List<object> GetIncidents(DbConnection connection, DbTransaction trans)
        {
            // Incidents are reached through the LostAndFoundIncidents link rows and ordered by
            // incident date.
            List<object> incidents = GetList<Incident>(connection, trans,
                Incident.GetPropertiesSelectFrom() + @"
INNER JOIN LostAndFoundIncidents
ON LostAndFoundIncidents.IncidentGUID = Incidents.IncidentGUID
WHERE LostAndFoundIncidents.LostAndFoundGUID = " + SQLUtils.ToQuotedString(LostAndFoundGuid) + @"
ORDER BY Incidents.IncidentDate");
            return incidents;
        }

        public List<ITag> GetTags()
        {
            List<ITag> tags = new List<ITag>();
            // Each text field is passed to AppendTags with this record's GUID in both GUID
            // arguments. The venue is tagged by its display text, and the attached items' tags are
            // not included in this list.
            TagHelper.AppendTags(tags, Entity, this.lostAndFoundNumber, LostAndFoundGuid, LostAndFoundGuid);
            TagHelper.AppendTags(tags, Entity, VenueToDisplay(this.dispositionVenue), LostAndFoundGuid, LostAndFoundGuid);
            TagHelper.AppendTags(tags, Entity, this.description, LostAndFoundGuid, LostAndFoundGuid);
            TagHelper.AppendTags(tags, Entity, this.loggedBy, LostAndFoundGuid, LostAndFoundGuid);
            TagHelper.AppendTags(tags, Entity, this.verifiedBy, LostAndFoundGuid, LostAndFoundGuid);
            TagHelper.AppendTags(tags, Entity, this.returnedTo, LostAndFoundGuid, LostAndFoundGuid);
            TagHelper.AppendTags(tags, Entity, this.returnedBy, LostAndFoundGuid, LostAndFoundGuid);
            TagHelper.AppendTags(tags, Entity, this.donatedTo, LostAndFoundGuid, LostAndFoundGuid);
            return tags;
        }

        public List<ITag> GetLostItemTags()
        {
            // A null item yields an empty list rather than null; GetFoundItemTags does the same
            // for the found item.
            if (this.LostItem != null)
            {
                return this.LostItem.GetTags();
            }
            return new List<ITag>();
        }

        public List<ITag> GetFoundItemTags()
        {
            if (this.foundItem != null)
            {
                return this.foundItem.GetTags();
            }
            return new List<ITag>();
        }
    }
}
