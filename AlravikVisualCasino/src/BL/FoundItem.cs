/*
 * Represents a found-item record in the FoundItems table. It loads fields from a data reader using
 * the column aliases that GetSelectList produces, writes them back through AddFieldValues, and
 * gives the record an FND- number on its first save. Deleting it first removes its notes,
 * attachments, incident links and tags in the caller's transaction, and saving it rebuilds search
 * tags from ten of its text fields. The ToHtml overloads call one another in turn: the connection
 * overload fetches notes and incidents, the list overload renders them, and the string overload
 * builds the final markup. FoundItemGuid is the base RecordID, and every child query keys on it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Web;

using Renronia.Data;
using GalnoBex.Data;
using GalnoBex.Utils;

namespace Alravik.VisualCasino.BL
{
    public class FoundItem : DbObject, ISelectQuery, ITagable
    {
        /// <summary>
        /// Backing fields for the stored columns. Clear sets the strings to empty and the GUIDs to
        /// Guid.Empty, so none is null right after construction or Clear.
        /// </summary>
        private String foundItemNumber;
        private Guid lostAndFoundGuid;
        /// <summary>
        /// Clear sets this to DateTime.MinValue, and GetDateTimes passes that value on to the tag
        /// date range until a real date is assigned.
        /// </summary>
        private DateTime dateFound;
        private String foundBy;
        private String foundAtlocation;
        private String itemType;
        private String itemColor;
        private String itemMake;
        private String description;
        private String storageLocation;
        private String loggedBy;
        private String verifiedBy;
        private Guid userGuid;


        /// <summary>
        /// Fixed label passed to TagSaver and TagHelper as the entity type of every tag this record
        /// produces.
        /// </summary>
        public string Entity
        {
            get { return "Found Item"; }
        }

        /// <summary>
        /// Joins the number to the item summary from LostAndFound.GetItemDescription; for number
        /// FND-42 the text starts "FND-42: Item = ". SaveChildren passes it to TagSaver.SaveTags.
        /// </summary>
        public string DisplayDescription
        {
            get
            {
                return FoundItemNumber + ": Item = " 
                    + LostAndFound.GetItemDescription(ItemType, ItemMake, ItemColor, Description);
            }
        }

        public String FoundItemNumber
        {
            get { return foundItemNumber; }
            set { foundItemNumber = value; }
        }

        public Guid LostAndFoundGuid
        {
            get { return lostAndFoundGuid; }
            set { lostAndFoundGuid = value; }
        }

        public DateTime DateFound
        {
            get { return dateFound; }
            set { dateFound = value; }
        }

        public String FoundBy
        {
            get { return foundBy; }
            set { foundBy = value; }
        }

        public String FoundAtlocation
        {
            get { return foundAtlocation; }
            set { foundAtlocation = value; }
        }

        public String ItemType
        {
            get { return itemType; }
            set { itemType = value; }
        }

        public String ItemColor
        {
            get { return itemColor; }
            set { itemColor = value; }
        }

        public String ItemMake
        {
            get { return itemMake; }
            set { itemMake = value; }
        }

        public String Description
        {
            get { return description; }
            set { description = value; }
        }

        public String StorageLocation
        {
            get { return storageLocation; }
            set { storageLocation = value; }
        }

        public String LoggedBy
        {
            get { return loggedBy; }
            set { loggedBy = value; }
        }

        public String VerifiedBy
        {
            get { return verifiedBy; }
            set { verifiedBy = value; }
        }

        public Guid UserGuid
        {
            get { return userGuid; }
            set { userGuid = value; }
        }

        /// <summary>
        /// Alias for the base RecordID, and the constructor names FoundItemGuid as the record ID
        /// field. Child deletes, child queries and every tag call key on this value.
        /// </summary>
        public Guid FoundItemGuid
        {
            get { return RecordID; }
            set { RecordID = value; }
        }


        /// <summary>
        /// Starts as a modified record that is not in the database: Clear resets every field, and
        /// InDatabase false makes BeforeSave assign a number on the first save.
        /// </summary>
        public FoundItem()
        {
            Clear();
            IsModified = true;
            InDatabase = false;
            tableName = "FoundItems";
            recordIDFieldName = "FoundItemGuid";
        }

        public override void Clear()
        {
            base.Clear();

            // Set through the property so the base RecordID is reset too.
            FoundItemGuid = Guid.Empty;
            lostAndFoundGuid = Guid.Empty;
            foundItemNumber = "";
            dateFound = DateTime.MinValue;
            foundBy = "";
            foundAtlocation = "";
            itemType = "";
            itemColor = "";
            itemMake = "";
            description = "";
            storageLocation = "";
            loggedBy = "";
            verifiedBy = "";
            userGuid = Guid.Empty;
        }


        protected override void BeforeSave(DbConnection con, DbTransaction tx)
        {
            // Only a record not yet stored gets a number, so an existing item keeps its number
            // when saved again. If GetNextAutoInc returns 42, the number becomes FND-42, and the
            // counter is read on the save's own connection and transaction.
            if (InDatabase == false)
            {
                FoundItemNumber = "FND-" + SQLUtils.GetNextAutoInc(con, tx, "FoundItemNumber");
            }
        }
        
        protected override void AddFieldValues(FieldValuesList values)
        {
            // Passes all thirteen data columns by name; these names must match the FoundItems
            // columns.
            base.AddFieldValues(values);
            
            values.AddFieldValue("foundItemNumber", foundItemNumber);
            values.AddFieldValue("lostAndFoundGuid", lostAndFoundGuid);
            values.AddFieldValue("dateFound", dateFound);
            values.AddFieldValue("foundBy", foundBy);
            values.AddFieldValue("foundAtlocation", foundAtlocation);
            values.AddFieldValue("itemType", itemType);
            values.AddFieldValue("itemColor", itemColor);
            values.AddFieldValue("itemMake", itemMake);
            values.AddFieldValue("description", description);
            values.AddFieldValue("storageLocation", storageLocation);
            values.AddFieldValue("loggedBy", loggedBy);
            values.AddFieldValue("verifiedBy", verifiedBy);
            values.AddFieldValue("userGuid", userGuid);
        }

        protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            // The three child tables are cleared by FoundItemGuid on the shared transaction tx, so
            // they commit or roll back together with the rest of the delete.
            using (var command = con.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText
                    = "DELETE FROM FoundItemNotes WHERE FoundItemNotes.FoundItemGUID = "
                        + SQLUtils.ToQuotedString(FoundItemGuid);
                command.ExecuteNonQuery();
            }
            using (var command = con.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText
                    = "DELETE FROM FoundItemAttachments WHERE FoundItemAttachments.FoundItemGUID = "
                        + SQLUtils.ToQuotedString(FoundItemGuid);
                command.ExecuteNonQuery();
            }
            using (var command = con.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText
                    = "DELETE FROM FoundItemIncidents WHERE FoundItemIncidents.FoundItemGUID = "
                        + SQLUtils.ToQuotedString(FoundItemGuid);
                command.ExecuteNonQuery();
            }

            // Tags are removed last, still inside tx.
            TagSaver.DeleteTags(con, tx, FoundItemGuid);
        }


        /// <summary>
        /// Column list with no SELECT or FROM, which GetPropertiesSelectFrom wraps. Several columns
        /// get a Found-prefixed alias, and SetPropertiesWithReader reads exactly these aliases, so
        /// renaming on one side alone breaks loading.
        /// </summary>
        public static string GetSelectList()
        {
            string sql =
    @" FoundItems.FoundItemGuid
, FoundItems.LostAndFoundGuid as FoundLostAndFoundGuid
, FoundItems.FoundItemNumber
, FoundItems.DateFound
, FoundItems.FoundBy
, FoundItems.FoundAtLocation
, FoundItems.ItemType as FoundItemType
, FoundItems.ItemColor as FoundItemColor
, FoundItems.ItemMake as FoundItemMake
, FoundItems.Description as FoundDescription
, FoundItems.StorageLocation
, FoundItems.LoggedBy as FoundLoggedBy
, FoundItems.VerifiedBy as FoundVerifiedBy
, FoundItems.UserGUid as FoundUserGuid
";

            return sql;
        }

        public static string GetPropertiesSelectFrom()
        {
            string sql = "SELECT " + GetSelectList() + @"
FROM FoundItems";

            return sql;
        }

        /// <summary>
        /// Gives ISelectQuery callers the unfiltered SELECT over FoundItems.
        /// </summary>
        public string SelectQuery
        {
            get { return GetPropertiesSelectFrom(); }
        }
        
        /// <summary>
        /// Aliased columns such as FoundItemType and FoundLostAndFoundGuid are read by alias and
        /// the rest by their plain names, matching GetSelectList.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);

            foundItemNumber = SQLUtils.ReadString(reader, "foundItemNumber");
            lostAndFoundGuid = SQLUtils.ReadGuid(reader, "FoundLostAndFoundGuid");
            dateFound = SQLUtils.ReadDateTime(reader, "dateFound");
            foundBy = SQLUtils.ReadString(reader, "foundBy");
            foundAtlocation = SQLUtils.ReadString(reader, "foundAtlocation");
            itemType = SQLUtils.ReadString(reader, "FoundItemType");
            itemColor = SQLUtils.ReadString(reader, "FoundItemColor");
            itemMake = SQLUtils.ReadString(reader, "FoundItemMake");
            description = SQLUtils.ReadString(reader, "FoundDescription");
            storageLocation = SQLUtils.ReadString(reader, "storageLocation");
            loggedBy = SQLUtils.ReadString(reader, "FoundLoggedBy");
            verifiedBy = SQLUtils.ReadString(reader, "FoundVerifiedBy");
            userGuid = SQLUtils.ReadGuid(reader, "FoundUserGuid");
        }


        /// <summary>
        /// Sets the stored LostAndFoundGUID to NULL for this item through a bound parameter; the
        /// in-memory lostAndFoundGuid field keeps its value.
        /// </summary>
        public void ClearLostAndFoundGuid(DbConnection connection, DbTransaction trans)
        {
            string query = "UPDATE FoundItems SET LostAndFoundGUID = NULL WHERE FoundItemGUID = @FoundItemGuid";

            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = query;
                var paramValue = command.CreateParameter();
                paramValue.ParameterName = "FoundItemGuid";
                paramValue.Value = FoundItemGuid;
                command.Parameters.Add(paramValue);
                command.ExecuteNonQuery();
            }            
        }


        /// <summary>
        /// Builds a heading with the item number, then a table of found date and description, then
        /// appends the incident and note markup as given. Item values are HTML-encoded but
        /// incidentHtml and noteHtml are not, so they must already be HTML.
        /// </summary>
        public string ToHtml(string incidentHtml, string noteHtml, bool includeHtmlBodyTag)
        {
            string result = "";
            result += @"<h1 style='font: 14pt arial;background-color: black; color: white;font-weight: bold;'>" + HttpUtility.HtmlEncode(FoundItemNumber) + @"</h1>

                <h2 style='font: 14pt arial;font-weight: bold;border-bottom: 1px solid black;'>Lost and Found Details</h2>
                <table style='font: 12pt arial;width: 100%;'>
                    <tr>"
                    + @"<td style='font-weight: bold;vertical-align: top;'>Found Date</td>
                                <td>" + HttpUtility.HtmlEncode(VisualCasinoToolkit.DateFormatter(DateFound)) + "</td>";
            result += @"
                    </tr>
                    <tr>
                        <td style='font-weight: bold;vertical-align: top;'>Description:</td>
                        <td>" + HttpUtility.HtmlEncode(Description) + @"</td>
                    </tr>                    
                </table>";

            result += incidentHtml;
            result += noteHtml;

            // False returns a fragment for embedding; true wraps the result as a full html and
            // body document.
            if (includeHtmlBodyTag)
            {
                result = @"<html>
                    <head>
                    </head>
                    <body>" + result + @"
                    </body>
                </html>";
            }

            return result;
        }

        /// <summary>
        /// Each list is rendered as a fragment (false) first, so only this outer call decides
        /// whether html and body tags are added.
        /// </summary>
        public string ToHtml(List<object> incidents, List<object> notes, bool includeHtmlBodyTag)
        {
            string incidentHtml = Incident.ToHtml(incidents, false);
            string noteHtml = Note.ToHtml(notes, false);

            return ToHtml(incidentHtml, noteHtml, includeHtmlBodyTag);
        }
        
        /// <summary>
        /// Loads notes and incidents on the given connection and transaction, then renders them
        /// through the list overload.
        /// </summary>
        public string ToHtml(DbConnection connection, DbTransaction trans, bool includeHtmlBodyTag)
        {
            List<object> notes = GetNotes(connection, trans);
            List<object> incidents = GetIncidents(connection, trans);

            return ToHtml(incidents, notes, includeHtmlBodyTag);
        }
        
        /// <summary>
        /// Notes come back oldest first by CreationDate. FoundItemNote's query inner-joins Users,
        /// so a note with no matching user is not returned.
        /// </summary>
        public List<object> GetNotes(DbConnection connection, DbTransaction trans)
        {
            string sql = FoundItemNote.GetPropertiesSelectFrom() + @"
WHERE FoundItemNotes.FoundItemGUID = " + SQLUtils.ToQuotedString(FoundItemGuid) + @"
ORDER BY FoundItemNotes.CreationDate";

            return DbObject.GetList<FoundItemNote>(connection, trans, sql);
        }

        public List<object> GetIncidents(DbConnection connection, DbTransaction trans)
        {
            // Incidents are reached through the FoundItemIncidents link table and ordered by
            // IncidentDate; a pair linked twice would appear twice.
            string sql = Incident.GetPropertiesSelectFrom(null) + @"
INNER JOIN FoundItemIncidents
ON FoundItemIncidents.IncidentGUID = Incidents.IncidentGUID
WHERE FoundItemIncidents.FoundItemGUID = " + SQLUtils.ToQuotedString(FoundItemGuid) + @"
ORDER BY Incidents.IncidentDate";

            return DbObject.GetList<Incident>(connection, trans, sql);
        }


        protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            // Base children are saved first, then the tag set is rebuilt from GetTags together
            // with the display text, entity label and date range.
            base.SaveChildren(con, tx, commitChanges);   
        
            TagSaver.SaveTags(GetTags(), con, tx, DisplayDescription, Entity, GetMinDate(), GetMaxDate(), FoundItemGuid);
        }

        /// <summary>
        /// Ten text fields become tags, each passing FoundItemGuid for both ID arguments;
        /// dateFound, lostAndFoundGuid and userGuid are not tagged.
        /// </summary>
        public List<ITag> GetTags()
        {
            List<ITag> list = new List<ITag>();

            TagHelper.AppendTags(list, Entity, foundItemNumber, FoundItemGuid, FoundItemGuid);
            TagHelper.AppendTags(list, Entity, foundBy, FoundItemGuid, FoundItemGuid);
            TagHelper.AppendTags(list, Entity, foundAtlocation, FoundItemGuid, FoundItemGuid);
            TagHelper.AppendTags(list, Entity, itemType, FoundItemGuid, FoundItemGuid);
            TagHelper.AppendTags(list, Entity, itemColor, FoundItemGuid, FoundItemGuid);
            TagHelper.AppendTags(list, Entity, itemMake, FoundItemGuid, FoundItemGuid);
            TagHelper.AppendTags(list, Entity, description, FoundItemGuid, FoundItemGuid);
            TagHelper.AppendTags(list, Entity, storageLocation, FoundItemGuid, FoundItemGuid);
            TagHelper.AppendTags(list, Entity, loggedBy, FoundItemGuid, FoundItemGuid);
            TagHelper.AppendTags(list, Entity, verifiedBy, FoundItemGuid, FoundItemGuid);
            
            return list;
        }

        /// <summary>
        /// Only DateFound feeds the date range, so GetMinDate and GetMaxDate each receive a
        /// one-element array.
        /// </summary>
        public List<DateTime> GetDateTimes()
        {
            return new List<DateTime>() { DateFound };
        }

        private DateTime GetMinDate()
        {
            return DateTimeHelper.GetMinDateTime(GetDateTimes().ToArray());
        }

        private DateTime GetMaxDate()
        {
            return DateTimeHelper.GetMaxDateTime(GetDateTimes().ToArray());
        }
    }
}
