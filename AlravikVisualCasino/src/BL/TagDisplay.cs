using System;
using System.Collections.Generic;
using System.Data.Common;
using GalnoBex.Data;
using Renronia.Data;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// Implements all of the required methods for being able to search and save records from the TagDisplays table to the database server
    /// This table stores information required to support the tag searching in the visual casino.  This table is populated and updated via
    /// Stored Procedures in the database system called from triggers.
    /// </summary>
    public class TagDisplay : ILoaderGuid
    {
        /// <summary>
        /// The name of the table to use in database queries.
        /// </summary>
        public const string TableName = "TagDisplays";
        /// <summary>
        /// Gets or sets the RowGuid property.  This implements the ILoader<Guid> interface.
        /// </summary>
        public Guid RecordGuid { get { return RowGuid; } set { RowGuid = value; } }
        /// <summary>
        /// Backingfield for the RowGuid Property.
        /// </summary>
        private Track<Guid> RowGuidTrack = new Track<Guid>("RowGuid", true, System.Guid.Empty, System.Guid.Empty);
        /// <summary>
        /// Backingfield for the DisplayDescription Property.
        /// </summary>
        private Track<string> DisplayDescriptionTrack = new Track<string>("DisplayDescription", false, "", null);
        /// <summary>
        /// Backingfield for the Entity Property.
        /// </summary>
        private Track<string> EntityTrack = new Track<string>("Entity", false, "", null);
        /// <summary>
        /// Backingfield for the MinDate Property.
        /// </summary>
        private Track<DateTime> MinDateTrack = new Track<DateTime>("MinDate", false, DateTime.MinValue, DateTime.MinValue);
        /// <summary>
        /// Backingfield for the MaxDate Property.
        /// </summary>
        private Track<DateTime> MaxDateTrack = new Track<DateTime>("MaxDate", false, DateTime.MinValue, DateTime.MinValue);
        /// <summary>
        /// List of all tracker for the class.  Used for calling the save and other track 
        /// methods in one function.
        /// </summary>
        private List<ITrack> trackers = new List<ITrack>();
        /// <summary>
        /// Default empty constructor for the TagDisplay class which sets the isnew flag to true.
        /// </summary>
        public TagDisplay()
        {
            // Each tracked field must be in this list to be saved, given a parameter or counted by
            // IsModified. The trackers are walked in this order when the queries and parameters
            // are built.
            IsNew = true;
            trackers.Add(RowGuidTrack);
            trackers.Add(DisplayDescriptionTrack);
            trackers.Add(EntityTrack);
            trackers.Add(MinDateTrack);
            trackers.Add(MaxDateTrack);
        }
        /// <summary>
        /// Public Property for RowGuid.
        /// </summary>
        public Guid RowGuid
        {
            get
            {
                return RowGuidTrack.Value;
            }
            set
            {
                RowGuidTrack.Value = value;
            }
        }
        /// <summary>
        /// Public Property for DisplayDescription.
        /// </summary>
        public string DisplayDescription
        {
            get
            {
                return DisplayDescriptionTrack.Value;
            }
            set
            {
                DisplayDescriptionTrack.Value = value;
            }
        }
        /// <summary>
        /// Public Property for Entity.
        /// </summary>
        public string Entity
        {
            get
            {
                return EntityTrack.Value;
            }
            set
            {
                EntityTrack.Value = value;
            }
        }
        /// <summary>
        /// Public Property for MinDate.
        /// </summary>
        public DateTime MinDate
        {
            get
            {
                return MinDateTrack.Value;
            }
            set
            {
                MinDateTrack.Value = value;
            }
        }
        /// <summary>
        /// Public Property for MaxDate.
        /// </summary>
        public DateTime MaxDate
        {
            get
            {
                return MaxDateTrack.Value;
            }
            set
            {
                MaxDateTrack.Value = value;
            }
        }

        /// <summary>
        /// <para>Returns a full field name of `TagDisplays.RowGuid`</para>
        /// Used for Tag Searches.
        /// </summary>
        public string RecordFieldName
        {
            get
            {
                // The name is qualified with the table so it stays unambiguous when other tables,
                // such as viewAllClearanceGroups, are joined.
                return "TagDisplays.RowGuid";
            }
        }

        /// <summary>
        /// <para>Returns `TagDisplays.RowGuid, TagDisplays.DisplayDescription, TagDisplays.Entity, TagDisplays.MinDate, TagDisplays.MaxDate`</para>
        /// Used for SQL Query Generation.
        /// </summary>
        public static string GetSelectList()
        {
            // These column names must match the names that SetProperties reads from the reader.
            return "TagDisplays.RowGuid\r\n, TagDisplays.DisplayDescription\r\n, TagDisplays.Entity\r\n, TagDisplays.MinDate\r\n, TagDisplays.MaxDate\r\n";
        }

        /// <summary>
        /// Generates a select query against the table model in this default form or wihout and Joins or Where filtering.
        /// </summary>
        public static string GetSelectQuery()
        {
            // The query ends with a line break so callers can append JOIN and WHERE text directly,
            // as TagDisplayFilter.GetQuery does.
            return $"SELECT {GetSelectList()}\r\nFROM TagDisplays\r\n";
        }
        /// <summary>
        /// Returns a select query against the table model in this default form or without and Joins or Where filtering.
        /// </summary>
        public string SelectQuery
        {
            get
            {
                return GetSelectQuery();
            }
        }
        /// <summary>
        /// Pull the records from the database reader and initialize the tracked variables for this object with this data.
        /// This call does not mark any tracked variable as changed.
        /// </summary>
        public void SetProperties(DbDataReader reader)
        {
            // Columns are read by name, so any query feeding this method must return them under
            // these exact names.
            RowGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "RowGuid"));
            DisplayDescriptionTrack.InitValue(ReaderUtils.ReadString(reader, "DisplayDescription"));
            EntityTrack.InitValue(ReaderUtils.ReadString(reader, "Entity"));
            MinDateTrack.InitValue(ReaderUtils.ReadDateTime(reader, "MinDate"));
            MaxDateTrack.InitValue(ReaderUtils.ReadDateTime(reader, "MaxDate"));

            // A row read back with an empty RowGuid stays new. Saving it would then insert rather
            // than update, and InsertQuery would give it a fresh Guid.
            IsNew = RowGuid.Equals(Guid.Empty);
        }
        /// <summary>
        /// Determines if the class will be inserted as a new record or update the existing database record.
        /// </summary>
        public bool IsNew
        {
            get;
            set;
        }
        /// <summary>
        /// Determines if any of the tracked variables are marked as changed, in which case the Update Query should be used for saving the object.
        /// </summary>
        public bool IsModified
        {
            get
            {
                // Returns true as soon as any one tracker, the key included, reports a change. A
                // freshly loaded record returns false.
                foreach (var track in trackers)
                {
                    if (track.IsChanged) return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Assumping a DbCommand object is functional (created with Connection objects and the command text set)
        /// parameters are added to that command based on the state of the object.  If the record is not new
        /// parameters are only set for the primary key fields and the fields that have changed.
        /// </summary>
        public void SetParameters(DbCommand command)
        {
            
            // A non-key field gets a parameter only when the record is new or the field has
            // changed. The key always gets exactly one: a non-key field leaves through continue,
            // and a key field falls through to the second check.
            foreach (var track in trackers)
            {
                if (track.IsChanged || IsNew)
                {
                    if (!track.IsPrimary)
                    {
                        track.AddParameter(command);
                        continue;
                    }
                }
                if (track.IsPrimary)
                {
                    track.AddParameter(command);
                }
            }
        }
        /// <summary>
        /// Inserts or Updates the object in the database.
        /// (consider using transactions and usings)
        /// 
        /// Create a connection
        /// Open the Connection
        /// Create a transaction
        /// Create a Command
        /// Set the Command's Connection and Transaction
        /// Creat the command text using one of the methods in this class
        /// Prepare the Command
        /// Call SetParameters
        /// ExecuteNonQuery
        /// Commit/Rollback Transaction
        /// Close Connection
        /// </summary>
        public string InsertQuery
        {
            get
            {
                // Reading this property gives a new record with no key a fresh Guid. Read it
                // before calling SetParameters so the parameter carries that Guid. Later reads
                // keep the same Guid, because RowGuid is no longer empty.
                if (IsNew && RowGuid.Equals(Guid.Empty))
                {
                    RowGuid = Guid.NewGuid();
                }
                return Track.GetInsertQuery(TableName, trackers);
            }

        }

        /// <summary>
        /// Used for existing records. SetParameters then supplies the key plus only the changed
        /// fields.
        /// </summary>
        public string UpdateQuery
        {
            get
            {
                return Track.GetUpdateQuery(TableName, trackers);
            }
        }


        /// <summary>
        /// Get the Tag Entities that exist for this table
        /// </summary>
        /// <returns></returns>
        public static List<string> GetTagEntities(DbConnection connection, DbTransaction trans)
        {
            List<string> entities = new List<string>();
            using (DbCommand command = connection.CreateCommand())
            {
                // The connection must already be open. When a transaction is open on it, the
                // command must join that transaction; otherwise trans may be null.
                command.Transaction = trans;

                // Returns one entry per distinct Entity value, sorted. An empty table gives an
                // empty list.
                command.CommandText = "SELECT DISTINCT Entity FROM TagDisplays\r\nORDER BY Entity";

                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        entities.Add(Renronia.Data.SQLUtils.ReadString(reader, "Entity"));
                    }
                }
            }
            return entities;
        }
    }
}
