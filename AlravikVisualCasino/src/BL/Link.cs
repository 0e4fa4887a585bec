/*
 * Represents one row of the Links table, which joins two records that may sit in different tables.
 * Each side carries a GUID, an identification text and a LinkType name. Every column value lives
 * in a Track object held in the trackers list, and InsertQuery, UpdateQuery, SetParameters and
 * IsModified build their results from that list. SetProperties loads a row from a reader. Reading
 * InsertQuery on a new link with an empty LinkGuid assigns a fresh GUID, so it must be read before
 * SetParameters for that GUID to reach the command. AfterSave and AfterDelete write one audit
 * entry for each side of the link.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// Business logic object for a link between two records.
    /// </summary>
    public class Link : ILoader, ILoaderGuid, ISaver, IDeleter, IDeleterGuid, ISelectQuery, IDeleterEvents, ISaverEvents, ITrackChange
    {
        public static string TableName = "Links";

        /// <summary>
        /// Of all the tracks, only this one is constructed with true as its second argument, and
        /// LinkGuid is the column named in GetDeleteQuery and RecordFieldName.
        /// </summary>
        private Track<Guid> LinkGuidTrack = new Track<Guid>("LinkGuid", true, Guid.Empty, Guid.Empty);

        private Track<Guid> Item1GuidTrack = new Track<Guid>("Item1Guid", false, Guid.Empty, Guid.Empty);
        private Track<string> Item1IdentificationTrack = new Track<string>("Item1Identification", false, "");
        private Track<string> Item1LinkTypeTrack = new Track<string>("Item1LinkType", false, "None");

        private Track<Guid> Item2GuidTrack = new Track<Guid>("Item2Guid", false, Guid.Empty, Guid.Empty);
        private Track<string> Item2IdentificationTrack = new Track<string>("Item2Identification", false, "");
        private Track<string> Item2LinkTypeTrack = new Track<string>("Item2LinkType", false, "None");

        /// <summary>
        /// One flag selects which side the display properties show; DisplayItem2 is its negation,
        /// so setting either one sets both.
        /// </summary>
        private bool displayItem1 = true;
        public bool DisplayItem1 { get { return displayItem1; } set {displayItem1 = value; } }
        public bool DisplayItem2 { get { return !displayItem1; } set { displayItem1 = !value; } }

        public Guid LinkGuid { get { return LinkGuidTrack.Value; } set { LinkGuidTrack.Value = value; } }

        public Guid Item1Guid { get { return Item1GuidTrack.Value; } set { Item1GuidTrack.Value = value; } }
        public string Item1Identification { get { return Item1IdentificationTrack.Value; } set { Item1IdentificationTrack.Value = value; } }
        public LinkType Item1LinkType
        {
            get
            {
                // Parses the stored name back into the enum; a null or any text that is not a
                // LinkType member name falls into the catch and yields LinkType.None, as does the
                // default "None".
                try { return (LinkType)Enum.Parse(typeof(LinkType), Item1LinkTypeTrack.Value); } catch { return LinkType.None; }
            }
            set
            {
                // Stores the member name, so the column holds text rather than the enum's number.
                Item1LinkTypeTrack.Value = value.ToString();
            }
        }

        public Guid Item2Guid { get { return Item2GuidTrack.Value; } set { Item2GuidTrack.Value = value; } }
        public string Item2Identification { get { return Item2IdentificationTrack.Value; } set { Item2IdentificationTrack.Value = value; } }
        public LinkType Item2LinkType
        {
            get
            {
                try { return (LinkType)Enum.Parse(typeof(LinkType), Item2LinkTypeTrack.Value); } catch { return LinkType.None; }
            }
            set
            {
                Item2LinkTypeTrack.Value = value.ToString();
            }
        }

        /// <summary>
        /// Picks the side chosen by displayItem1; after DisplayItem2 is set to true, this returns
        /// Item2LinkType and IdentificationDisplay returns Item2Identification.
        /// </summary>
        public LinkType LinkTypeDisplay
        {
            get { return displayItem1 ? Item1LinkType : Item2LinkType; }

        }

        public string IdentificationDisplay
        {
            get { return displayItem1 ? Item1Identification : Item2Identification; }

        }
        public Link()
        {
            // A fresh object counts as new until SetProperties reads a row whose LinkGuid is not
            // empty.
            IsNew = true;
            // The trackers field is initialized before this body runs even though it is declared
            // below, so these Add calls never see null; the list order is the order in which
            // tracks reach the query builders and SetParameters.
            trackers.Add(LinkGuidTrack);

            trackers.Add(Item1GuidTrack);
            trackers.Add(Item1IdentificationTrack);
            trackers.Add(Item1LinkTypeTrack);

            trackers.Add(Item2GuidTrack);
            trackers.Add(Item2IdentificationTrack);

            trackers.Add(Item2LinkTypeTrack);
        }

        private List<ITrack> trackers = new List<ITrack>();

        public string RecordFieldName
        {
            get { return "Links.LinkGuid"; }
        }

        /// <summary>
        /// Column names here match the ones SetProperties reads; a new column needs a Track, an
        /// entry in this list and a read line there.
        /// </summary>
        public static string GetSelectList()
        {
            return @"Links.LinkGuid
, Links.Item1Guid
, Links.Item1Identification
, Links.Item1LinkType
, Links.Item2Guid
, Links.Item2Identification
, Links.Item2LinkType
";

        }

        public static string GetSelectQuery()
        {
            return @"SELECT " + GetSelectList() + @"
FROM Links
";
        }

        public string SelectQuery { get { return GetSelectQuery(); } }

        public void SetProperties(DbDataReader reader)
        {
            LinkGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "LinkGuid"));

            Item1GuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "Item1Guid"));
            Item1IdentificationTrack.InitValue(ReaderUtils.ReadString(reader, "Item1Identification"));
            Item1LinkTypeTrack.InitValue(ReaderUtils.ReadString(reader, "Item1LinkType"));

            Item2GuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "Item2Guid"));
            Item2IdentificationTrack.InitValue(ReaderUtils.ReadString(reader, "Item2Identification"));
            Item2LinkTypeTrack.InitValue(ReaderUtils.ReadString(reader, "Item2LinkType"));

            // A row whose LinkGuid is empty is treated as new; any other row is not.
            IsNew = LinkGuid.Equals(Guid.Empty);
        }

        public bool IsNew
        {
            get;
            set;
        }

        public bool IsModified
        {
            get
            {
                // A new link reports itself as modified even when no track has changed.
                if (IsNew) return true;

                foreach (ITrack tracker in trackers)
                {
                    if (tracker.IsChanged)
                        return true;
                }
                return false;
            }
        }

        public void SetParameters(DbCommand command)
        {
            // The primary track is added once on every call; other tracks are added only when
            // changed or when the link is new. Example: for an existing link where only
            // Item1Identification changed, the command gets the primary track's parameter plus one
            // for Item1Identification.
            foreach (ITrack tracker in trackers)
            {
                if (tracker.IsChanged || IsNew)
                {
                    if (!tracker.IsPrimary)
                    {
                        tracker.AddParameter(command);
                        continue;
                    }
                }
                if (tracker.IsPrimary)
                {
                    tracker.AddParameter(command);
                }
            }
        }

        public string InsertQuery
        {
            get
            {
                // The new GUID is assigned through the LinkGuid property and so lands in its
                // Track; a GUID already set on a new link is kept.
                if (IsNew)
                {
                    if (LinkGuid.Equals(Guid.Empty))
                    {
                        LinkGuid = Guid.NewGuid();
                    }
                }
                return Track.GetInsertQuery(TableName, trackers);
            }
        }

        public string UpdateQuery
        {
            get
            {
                return Track.GetUpdateQuery(TableName, trackers);
            }
        }

        /// <summary>
        /// No condition blocks deletion: the reason is always empty and the answer always true.
        /// </summary>
        public bool CanDelete(out string reason, DbConnection connection, DbTransaction trans)
        {
            reason = "";
            return true;
        }

        public string GetDeleteQuery(string guidParamName)
        {
            // The caller chooses the parameter name; only the @ prefix is added here.
            return @"
DELETE FROM Links WHERE LinkGuid = @" + guidParamName + @"";
        }

        public Guid RecordGuid
        {
            get { return LinkGuid; }
            set { LinkGuid = value; }
        }

        public void BeforeDelete(DbConnection connection, DbTransaction trans)
        {
        }

        public void AfterDelete(DbConnection connection, DbTransaction trans)
        {
            // Writes one entry against each linked record, using that record's table name from its
            // LinkType and naming the other side's identification; the text goes in the argument
            // before the empty string, where AfterSave puts it after.
            AuditLogEntry.ManualLogEntry(connection, trans, this.Item1Guid, AuditLogChangeType.Delete, this.Item1LinkType.ToTableName(), "Link", "Link " + this.Item2Identification, "", Guid.Empty, "Link " + this.Item2Identification);
            AuditLogEntry.ManualLogEntry(connection, trans, this.Item2Guid, AuditLogChangeType.Delete, this.Item2LinkType.ToTableName(), "Link", "Link " + this.Item1Identification, "", Guid.Empty, "Link " + this.Item1Identification);
        }

        public void BeforeSave(DbConnection connection, DbTransaction trans)
        {
        }

        public void AfterSave(DbConnection connection, DbTransaction trans)
        {
            // Logs entries with change type Insert on every call, one per side, mirroring
            // AfterDelete.
            AuditLogEntry.ManualLogEntry(connection, trans, this.Item1Guid, AuditLogChangeType.Insert, this.Item1LinkType.ToTableName(), "Link", "", "Link " + this.Item2Identification, Guid.Empty, "Link " + this.Item2Identification);
            AuditLogEntry.ManualLogEntry(connection, trans, this.Item2Guid, AuditLogChangeType.Insert, this.Item2LinkType.ToTableName(), "Link", "", "Link " + this.Item1Identification, Guid.Empty, "Link " + this.Item1Identification);
        }
    }
}
