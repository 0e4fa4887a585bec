/*
 * Maps one lost-item record to the LostItems table, reads its notes and incident links, renders it
 * as HTML and keeps its search tags in step. Each column value sits in a Track object, and all of
 * them are gathered in one list that drives change detection, parameter binding and the generated
 * INSERT and UPDATE text. A save reads BeforeSave (which numbers new records), then InsertQuery or
 * UpdateQuery with SetParameters, then AfterSave (which rewrites the tags). A delete runs
 * BeforeDelete and then the multi-statement text from GetDeleteQuery.
 */
using GalnoBex.Data;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Alravik.VisualCasino.BL
{
    public class LostItem : ILoaderGuid, ISelectQuery, ISaver, IDeleterGuid, ITrackChange, ILockable, ISaverEvents, IDeleterEvents, ITagable
    {
        public const string TableName = "LostItems";

        public string Entity { get => "Lost Item"; }
        /// <summary>
        /// Combines the record number with LostAndFound.GetItemDescription's text for the type,
        /// make, colour and description. For example, number "LST-42" gives "LST-42: Item = "
        /// followed by that text. AfterSave also passes this string to the tag saver.
        /// </summary>
        public string DisplayDescription { get => $"{LostItemNumber}: Item = {LostAndFound.GetItemDescription(ItemType, ItemMake, ItemColor, Description)}"; }

        public Guid RecordGuid { get => LostItemGuid; set => LostItemGuid = value; }

        /// <summary>
        /// Each property below reads and writes through one of these trackers. LostItemGuidTrack is
        /// the only one built with true as its second argument.
        /// </summary>
        private Track<Guid> LostItemGuidTrack = new Track<Guid>("LostItemGuid", true, Guid.Empty, Guid.Empty);
        private Track<Guid> LostAndFoundGuidTrack = new Track<Guid>("LostAndFoundGuid", false, Guid.Empty, Guid.Empty);
        private Track<string?> LostItemNumberTrack = new Track<string?>("LostItemNumber", false, "", null);
        private Track<DateTime> DateReportedTrack = new Track<DateTime>("DateReported", false, DateTime.MinValue, DateTime.MinValue);
        private Track<string?> ReportedByTrack = new Track<string?>("ReportedBy", false, "", null);
        private Track<string?> ReportedLostLocationTrack = new Track<string?>("ReportedLostLocation", false, "", null);
        private Track<string?> ItemTypeTrack = new Track<string?>("ItemType", false, "", null);
        private Track<string?> ItemColorTrack = new Track<string?>("ItemColor", false, "", null);
        private Track<string?> ItemMakeTrack = new Track<string?>("ItemMake", false, "", null);
        private Track<string?> DescriptionTrack = new Track<string?>("Description", false, "", null);
        private Track<string?> LoggedByTrack = new Track<string?>("LoggedBy", false, "", null);
        private Track<string?> VerifiedByTrack = new Track<string?>("VerifiedBy", false, "", null);
        private Track<Guid> UserGuidTrack = new Track<Guid>("UserGuid", false, Guid.Empty, Guid.Empty);
        /// <summary>
        /// Filled in the constructor. IsModified, SetParameters and the generated insert and update
        /// text all walk this list in its order.
        /// </summary>
        private List<ITrack> trackers = new List<ITrack>();

        public LostItem()
        {
            // A fresh object counts as new until SetProperties loads a row with a non-empty key.
            IsNew = true;

            trackers.Add(LostItemGuidTrack);
            trackers.Add(LostAndFoundGuidTrack);
            trackers.Add(LostItemNumberTrack);
            trackers.Add(DateReportedTrack);
            trackers.Add(ReportedByTrack);
            trackers.Add(ReportedLostLocationTrack);
            trackers.Add(ItemTypeTrack);
            trackers.Add(ItemColorTrack);
            trackers.Add(ItemMakeTrack);
            trackers.Add(DescriptionTrack);
            trackers.Add(LoggedByTrack);
            trackers.Add(VerifiedByTrack);
            trackers.Add(UserGuidTrack);
        }

        public string? LostItemNumber { get => this.LostItemNumberTrack.Value; set => this.LostItemNumberTrack.Value = value; }

        public Guid LostAndFoundGuid { get => this.LostAndFoundGuidTrack.Value; set => this.LostAndFoundGuidTrack.Value = value; }

        public DateTime DateReported { get => this.DateReportedTrack.Value; set => this.DateReportedTrack.Value = value; }

        public string? ReportedBy { get => this.ReportedByTrack.Value; set => this.ReportedByTrack.Value = value; }

        public string? ReportedLostLocation { get => this.ReportedLostLocationTrack.Value; set => this.ReportedLostLocationTrack.Value = value; }

        public string? ItemType { get => this.ItemTypeTrack.Value; set => this.ItemTypeTrack.Value = value; }

        public string? ItemColor { get => this.ItemColorTrack.Value; set => this.ItemColorTrack.Value = value; }

        public string? ItemMake { get => this.ItemMakeTrack.Value; set => this.ItemMakeTrack.Value = value; }

        public string? Description { get => this.DescriptionTrack.Value; set => this.DescriptionTrack.Value = value; }

        public string? LoggedBy { get => this.LoggedByTrack.Value; set => this.LoggedByTrack.Value = value; }

        public string? VerifiedBy { get => this.VerifiedByTrack.Value; set => this.VerifiedByTrack.Value = value; }

        public Guid UserGuid { get => this.UserGuidTrack.Value; set => this.UserGuidTrack.Value = value; }

        public Guid LostItemGuid { get => this.LostItemGuidTrack.Value; set => this.LostItemGuidTrack.Value = value; }

        public string RecordFieldName => "LostItems.LostItemGuid";

        public static string GetSelectList()
        {
            // The aliases here (LostLostAndFoundGuid, LostItemType and the others) are the exact
            // names SetProperties reads. Renaming one on either side breaks loading.
            return @"LostItems.LostItemGuid
, LostItems.LostAndFoundGuid as LostLostAndFoundGuid
, LostItems.LostItemNumber
, LostItems.DateReported
, LostItems.ReportedBy
, LostItems.ReportedLostLocation
, LostItems.ItemType as LostItemType
, LostItems.ItemColor as LostItemColor
, LostItems.ItemMake as LostItemMake
, LostItems.Description as LostDescription
, LostItems.LoggedBy as LostLoggedBy
, LostItems.VerifiedBy as LostVerifiedBy
, LostItems.UserGUid as LostUserGuid
";
        }

        public static string GetSelectQuery()
        {
            return $@"SELECT {GetSelectList()}
FROM LostItems
";
        }

        public string SelectQuery => GetSelectQuery();

        public void SetProperties(DbDataReader reader)
        {
            // Each column is loaded through InitValue rather than the property setter.
            this.LostItemGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "LostItemGuid"));
            this.LostAndFoundGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "LostLostAndFoundGuid"));
            this.LostItemNumberTrack.InitValue(ReaderUtils.ReadString(reader, "LostItemNumber"));
            this.DateReportedTrack.InitValue(ReaderUtils.ReadDateTime(reader, "DateReported"));
            this.ReportedByTrack.InitValue(ReaderUtils.ReadString(reader, "ReportedBy"));
            this.ReportedLostLocationTrack.InitValue(ReaderUtils.ReadString(reader, "ReportedLostLocation"));
            this.ItemTypeTrack.InitValue(ReaderUtils.ReadString(reader, "LostItemType"));
            this.ItemColorTrack.InitValue(ReaderUtils.ReadString(reader, "LostItemColor"));
            this.ItemMakeTrack.InitValue(ReaderUtils.ReadString(reader, "LostItemMake"));
            this.DescriptionTrack.InitValue(ReaderUtils.ReadString(reader, "LostDescription"));
            this.LoggedByTrack.InitValue(ReaderUtils.ReadString(reader, "LostLoggedBy"));
            this.VerifiedByTrack.InitValue(ReaderUtils.ReadString(reader, "LostVerifiedBy"));
            this.UserGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "LostUserGuid"));

            // A row whose key comes back as Guid.Empty is still treated as new, so the next save
            // inserts it.
            IsNew = LostItemGuid.Equals(Guid.Empty);
        }

        public bool IsNew { get; set; }

        /// <summary>
        /// True as soon as any tracker reports a change. An unchanged object returns false.
        /// </summary>
        public bool IsModified
        {
            get
            {
                foreach (ITrack tracker in trackers)
                {
                    if (tracker.IsChanged)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public void SetParameters(DbCommand command)
        {
            // The primary tracker is always bound. The other trackers are bound only when they
            // changed, or for every column when the record is new, so an update carries just the
            // key and the edited columns.
            foreach (ITrack tracker in trackers)
            {
                if ((tracker.IsChanged || IsNew) && !tracker.IsPrimary)
                {
                    tracker.AddParameter(command);
                }
                else if (tracker.IsPrimary)
                {
                    tracker.AddParameter(command);
                }
            }
        }

        public string InsertQuery
        {
            get
            {
                // Reading this getter has a side effect. A new record with an empty key gets a
                // fresh Guid here, so it must be read before SetParameters binds the key. Reading
                // it again keeps that Guid because the key is no longer empty.
                if (IsNew)
                {
                    if (LostItemGuid.Equals(Guid.Empty))
                    {
                        LostItemGuid = Guid.NewGuid();
                    }
                }
                return Track.GetInsertQuery(TableName, trackers);
            }
        }

        public string UpdateQuery
        {
            get
            {
                // Built from the same tracker list as the insert; SetParameters supplies the
                // matching values.
                return Track.GetUpdateQuery(TableName, trackers);
            }
        }

        public bool CanDelete(out string reason, DbConnection connection, DbTransaction? trans)
        {
            // Deletion is never refused, and the reason is left empty.
            reason = "";
            return true;
        }

        public string GetDeleteQuery(string guidParamName)
        {
            // One command removes the notes, attachments and incident links that point at this
            // item, then the item row, then its tags. Every statement uses the same key parameter.
            return $@"
DELETE FROM LostItemNotes WHERE LostItemNotes.LostItemGUID = @{guidParamName}
DELETE FROM LostItemAttachments WHERE LostItemAttachments.LostItemGUID = @{guidParamName}
DELETE FROM LostItemIncidents WHERE LostItemIncidents.LostItemGUID = @{guidParamName}
DELETE FROM LostItems WHERE LostItemGuid = @{guidParamName}
{Tag.ClearTagsQuery(guidParamName)}";
        }

        public void ClearLostAndFoundGuid(DbConnection connection, DbTransaction? trans)
        {
            // Runs at once on the given connection and transaction, using the current
            // LostItemGuid. The LostAndFoundGuid property and its tracker keep their old value.
            string sql = $@"UPDATE LostItems SET LostAndFoundGUID = NULL WHERE LostItemGUID = @LostItemGuid";
            using (var comm = connection.CreateCommand())
            {
                comm.Transaction = trans;
                comm.CommandText = sql;
                var param = comm.CreateParameter();
                param.ParameterName = "LostItemGuid";
                param.Value = LostItemGuid;
                comm.Parameters.Add(param);

                comm.ExecuteNonQuery();
            }
        }

        public string ToHtml(string incidentHtml, string noteHtml, bool includeHtmlBodyTag)
        {
            string fragment = $@"";

            // The number, the date and the description are HTML-encoded. The date passes through
            // VisualCasinoToolkit.DateFormatter first, under the label "Found Date".
            fragment += $@"<h1 style='font: 14pt arial;background-color: black; color: white;font-weight: bold;'>{System.Web.HttpUtility.HtmlEncode(this.LostItemNumber)}</h1>

                <h2 style='font: 14pt arial;font-weight: bold;border-bottom: 1px solid black;'>Lost and Found Details</h2>
                <table style='font: 12pt arial;width: 100%;'>
                    <tr>";

            fragment += $@"<td style='font-weight: bold;vertical-align: top;'>Found Date</td>
                                <td>{System.Web.HttpUtility.HtmlEncode(VisualCasinoToolkit.DateFormatter(this.DateReported))}</td>";

            fragment += $@"
                    </tr>
                    <tr>
                        <td style='font-weight: bold;vertical-align: top;'>Description:</td>
                        <td>{System.Web.HttpUtility.HtmlEncode(this.Description)}</td>
                    </tr>                    
                </table>";

            // The incident and note fragments are appended as given, without encoding, so they
            // must already be HTML.
            fragment += incidentHtml;

            fragment += noteHtml;

            // When false, the result is a bare fragment that can be embedded in another page.
            if (includeHtmlBodyTag)
            {
                fragment = $@"<html>
                    <head>
                    </head>
                    <body>{fragment}
                    </body>
                </html>";
            }
            return fragment;

        }

        public string ToHtml(List<object> incidents, List<LostItemNote> notes, bool includeHtmlBodyTag)
        {
            string incidentHtml = Incident.ToHtml(incidents, false);
            // The notes are copied into a List<object> because Note.ToHtml takes that type, and
            // both helpers are called without body tags.
            List<object> objects = new List<object>(notes.Count);
            objects.AddRange(notes.ToArray());
            string noteHtml = Note.ToHtml(objects, false);
            return ToHtml(incidentHtml, noteHtml, includeHtmlBodyTag);
        }

        public string ToHtml(DbConnection connection, DbTransaction? trans, bool includeHtmlBodyTag)
        {
            // Loads the notes and incidents on the given connection and transaction, then renders
            // them through the list-based overload.
            List<LostItemNote> notes = GetNotes(connection, trans);
            List<object> incidents = GetIncidents(connection, trans);
            return ToHtml(incidents, notes, includeHtmlBodyTag);
        }

        public List<LostItemNote> GetNotes(DbConnection connection, DbTransaction? trans)
        {
            Dictionary<string, object?> parms = new Dictionary<string, object?>();
            parms.Add("LostItemGuid", LostItemGuid);
            // Binds the key as a parameter and sorts the notes oldest first by CreationDate.
            return connection.GetList<LostItemNote>(trans, $@"WHERE LostItemNotes.LostItemGUID = @LostItemGuid
ORDER BY LostItemNotes.CreationDate", parms);
        }

        public List<object> GetIncidents(DbConnection connection, DbTransaction? trans)
        {
            // Reaches incidents through the LostItemIncidents link table and sorts them by
            // IncidentDate. The key is written into the SQL as a quoted literal, not a parameter.
            return Renronia.Data.DbObject.GetList<Incident>(connection, trans, $@"{Incident.GetPropertiesSelectFrom()}
INNER JOIN LostItemIncidents
ON LostItemIncidents.IncidentGUID = Incidents.IncidentGUID
WHERE LostItemIncidents.LostItemGUID = {Renronia.Data.SQLUtils.ToQuotedString(LostItemGuid)}
ORDER BY Incidents.IncidentDate");
        }

        public bool Locked { get; set; } = false;

        public string LockString
        {
            get
            {
                // The lock key is this record's Guid in its default string form.
                return LostItemGuid.ToString();
            }
        }

        public void BeforeSave(DbConnection connection, DbTransaction? trans)
        {
            if (IsNew)
            {
                // Only new records are numbered, so an update keeps its number. If GetNextAutoInc
                // returns 42 for the "LostItemNumber" counter, the number becomes "LST-42".
                this.LostItemNumber = "LST-" + Renronia.Data.SQLUtils.GetNextAutoInc(connection, trans, nameof(LostItemNumber)).ToString();
            }
        }

        public void AfterSave(DbConnection connection, DbTransaction? trans)
        {
            // Rewrites the tags from the values just saved, with DisplayDescription, Entity and
            // DateReported as context.
            TagSaver.SaveTags(GetTags(), connection, trans, DisplayDescription, Entity, GetDateTimes(), LostItemGuid);
        }

        public List<DateTime> GetDateTimes()
        {
            // DateReported is the only date passed to the tag saver.
            return new List<DateTime>() { this.DateReported };
        }

        public List<ITag> GetTags()
        {
            List<ITag> tags = new List<ITag>();
            // The nine text fields become tags, each tied to this record's Guid in both Guid
            // arguments. The Guid columns are not tagged, and DateReported goes only through
            // GetDateTimes.
            tags.AppendTags(Entity, LostItemNumber, LostItemGuid, LostItemGuid);
            tags.AppendTags(Entity, ReportedBy, LostItemGuid, LostItemGuid);
            tags.AppendTags(Entity, ReportedLostLocation, LostItemGuid, LostItemGuid);
            tags.AppendTags(Entity, ItemType, LostItemGuid, LostItemGuid);
            tags.AppendTags(Entity, ItemColor, LostItemGuid, LostItemGuid);
            tags.AppendTags(Entity, ItemMake, LostItemGuid, LostItemGuid);
            tags.AppendTags(Entity, Description, LostItemGuid, LostItemGuid);
            tags.AppendTags(Entity, LoggedBy, LostItemGuid, LostItemGuid);
            tags.AppendTags(Entity, VerifiedBy, LostItemGuid, LostItemGuid);

            return tags;
        }

        public void BeforeDelete(DbConnection connection, DbTransaction? trans)
        {
            // Removes the tags through TagSaver. GetDeleteQuery appends Tag.ClearTagsQuery as
            // well.
            TagSaver.DeleteTags(connection, trans, RecordGuid);
        }

        public void AfterDelete(DbConnection connection, DbTransaction? trans)
        {
        }
    }

}
