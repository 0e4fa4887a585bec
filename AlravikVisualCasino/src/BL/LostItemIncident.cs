/*
 * Holds one row of LostItemIncidents, the link between a lost item and an incident, with change
 * tracking and insert, update and delete support. Its three Guid columns sit in trackers, and
 * those trackers drive IsModified, SetParameters and the generated SQL in the same way as for a
 * lost item. IsDuplicate lets a caller check whether a pair is already linked before adding it.
 * Nothing in this class sets IsNew, so it stays false unless a caller sets it.
 */
using GalnoBex.Data;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Alravik.VisualCasino.BL
{
    public class LostItemIncident : ILoaderGuid, ISelectQuery, ISaver, IDeleterGuid, ITrackChange
    {
        public const string TableName = "LostItemIncidents";

        public Guid RecordGuid { get => LostItemIncidentGuid; set => LostItemIncidentGuid = value; }

        /// <summary>
        /// The link row's own key; the other two Guids point at the lost item and the incident.
        /// </summary>
        public Guid LostItemIncidentGuid { get => this.LostItemIncidentGuidTrack.Value; set => this.LostItemIncidentGuidTrack.Value = value; }

        public Guid IncidentGuid { get => this.IncidentGuidTrack.Value; set => this.IncidentGuidTrack.Value = value; }

        public Guid LostItemGuid { get => this.LostItemGuidTrack.Value; set => this.LostItemGuidTrack.Value = value; }

        /// <summary>
        /// The link-row key is the only tracker built with true as its second argument.
        /// </summary>
        private Track<Guid> LostItemIncidentGuidTrack = new Track<Guid>("LostItemIncidentGuid", true, Guid.Empty, Guid.Empty);
        private Track<Guid> LostItemGuidTrack = new Track<Guid>("LostItemGuid", false, Guid.Empty, Guid.Empty);
        private Track<Guid> IncidentGuidTrack = new Track<Guid>("IncidentGuid", false, Guid.Empty, Guid.Empty);
        private List<ITrack> trackers = new List<ITrack>();

        public LostItemIncident()
        {
            trackers.Add(LostItemIncidentGuidTrack);
            trackers.Add(LostItemGuidTrack);
            trackers.Add(IncidentGuidTrack);
        }

        public string RecordFieldName => "LostItemIncidents.LostItemIncidentGuid";

        public static string GetSelectQuery()
        {
            // Selects every column, so SetProperties relies on the column names matching the ones
            // it reads.
            return @"SELECT *
FROM LostItemIncidents";
        }

        public string SelectQuery => GetSelectQuery();

        public void SetProperties(DbDataReader reader)
        {
            // Loads values through InitValue and leaves IsNew untouched, unlike
            // LostItem.SetProperties.
            this.LostItemIncidentGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "LostItemIncidentGuid"));
            this.LostItemGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "LostItemGuid"));
            this.IncidentGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "IncidentGuid"));
        }

        public bool IsNew { get; set; }

        public bool IsModified
        {
            get
            {
                // True when any of the three trackers reports a change.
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

        public static bool IsDuplicate(DbConnection connection, DbTransaction? trans, Guid lostItemGuid, Guid incidentGuid)
        {
            using (var comm = connection.CreateCommand())
            {
                comm.Transaction = trans;
                // The WHERE clause is appended to the plain SELECT and filters on both foreign
                // keys. The parameter names match the AddParameter calls below.
                comm.CommandText = GetSelectQuery() + 
@"
WHERE LostItemIncidents.LostItemGUID = @LostItemGuid
AND LostItemIncidents.IncidentGuid = @IncidentGuid";
                ConnectionUtils.AddParameter(comm, "LostItemGuid", lostItemGuid);
                ConnectionUtils.AddParameter(comm, "IncidentGuid", incidentGuid);
                using (var reader = comm.ExecuteReader())
                {
                    // True if at least one link row exists for the pair. No rows gives false.
                    return reader.Read();
                }
            }
        }

        public void SetParameters(DbCommand command)
        {
            foreach (ITrack tracker in trackers)
            {
                // The key is always bound. The two foreign keys are bound only when changed, or
                // both when IsNew is set.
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
                // Gives a new link row a key on first read when it has none. This must happen
                // before SetParameters binds the key.
                if (IsNew)
                {
                    if (LostItemIncidentGuid.Equals(Guid.Empty))
                    {
                        LostItemIncidentGuid = Guid.NewGuid();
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

        public bool CanDelete(out string reason, DbConnection connection, DbTransaction? trans)
        {
            // Deletion is never refused.
            reason = "";
            return true;
        }

        public string GetDeleteQuery(string guidParamName)
        {
            // Deletes only the link row. The lost item and the incident stay.
            return $"DELETE FROM LostItemIncidents WHERE LostItemIncidents.LostItemIncidentGuid = @{guidParamName}";
        }
    }
}
