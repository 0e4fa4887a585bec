/*
 * Maps a saved search (a name and a JSON payload tied to a Module) onto the CustomSearches table.
 * Each column is held in a Track kept in the trackers list. SetProperties fills the tracks from a
 * reader, IsModified checks them for changes, and SetParameters turns them into command parameters
 * for InsertQuery or UpdateQuery. An empty CustomSearchGuid marks an unsaved record, and
 * SetParameters assigns the Guid on first save. The delete and save hooks do nothing, and
 * CanDelete always allows deletion.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Alravik.VisualCasino.BL.Modules;
using GalnoBex.Data;
namespace Alravik.VisualCasino.BL
{
    public class CustomSearch : ILoaderGuid, ISelectQuery, ISaver, IDeleterGuid, IDeleterEvents, ISaverEvents, ILockable
    {
        private Track<Guid> CustomSearchGuidTrack = new Track<Guid>("CustomSearchGuid", true, Guid.Empty, Guid.Empty);
        private Track<string> ModuleTrack = new Track<string>("Module", false, Module.Incident.ToString(), "~WillNeverBeNull~");
        private Track<string> CustomSearchNameTrack = new Track<string>("CustomSearchName", false, "", "~WillNeverBeNull~");
        private Track<string> CustomSearchJsonTrack = new Track<string>("CustomSearchJson", false, "", "~WillNeverBeNull~");
        /// <summary>
        /// SetParameters and UpdateQuery both walk this list, and IsModified checks it, so a new
        /// Track field is only saved or checked for changes once the constructor adds it here.
        /// </summary>
        List<ITrack> trackers = new List<ITrack>();
        public CustomSearch()
        {
            trackers.Add(CustomSearchGuidTrack);
            trackers.Add(ModuleTrack);
            trackers.Add(CustomSearchNameTrack);
            trackers.Add(CustomSearchJsonTrack);
        }
        public override string ToString()
        {
            return CustomSearchName;
    }
        public Guid CustomSearchGuid { get { return CustomSearchGuidTrack.Value; } set { CustomSearchGuidTrack.Value = value; } }
        /// <summary>
        /// Stored as the enum name; if the stored name is not a Module member, Enum.Parse throws
        /// ArgumentException.
        /// </summary>
        public Module Module { get { return (Module)Enum.Parse(typeof(Module), ModuleTrack.Value); } set { ModuleTrack.Value = value.ToString(); } }
        public string CustomSearchName { get { return CustomSearchNameTrack.Value; } set { CustomSearchNameTrack.Value = value; } }
        public string CustomSearchJson { get { return CustomSearchJsonTrack.Value; } set { CustomSearchJsonTrack.Value = value; } }
        /// <summary>
        /// A record counts as new while its Guid is empty; the setter ignores its value, so newness
        /// changes only through CustomSearchGuid.
        /// </summary>
        public bool IsNew { get { return CustomSearchGuid.Equals(Guid.Empty); } set { } }
        public bool IsModified
        {
            get
            {
                // New records always count as modified, even if no track has changed.
                if (IsNew) return true;
                foreach (ITrack track in trackers)
                {
                    if (track.IsChanged)
                        return true;
                }
                return false;

            }
        }
        public void SetParameters(DbCommand command)
        {
            // isNew is captured before the Guid is assigned, because afterwards IsNew would read
            // false and the loop would skip unchanged columns on an insert.
            bool isNew = IsNew;
            if (isNew)
            {
                this.CustomSearchGuid = Guid.NewGuid();
            }
            foreach (ITrack track in trackers)
            {
                if (track.IsChanged || isNew)
                {
                    track.AddParameter(command);
                }
                else if (track.IsPrimary && !isNew)
                    track.AddParameter(command);
            }

        }

        public string InsertQuery
        {
            get
            {
                return @"
INSERT INTO [dbo].[CustomSearches]
           ([CustomSearchGuid]
           ,[Module]
           ,[CustomSearchName]           
           ,[CustomSearchJson]           
)
     VALUES
           (@CustomSearchGuid
           ,@Module
           ,@CustomSearchName
           ,@CustomSearchJson
           )
";
            }
        }

        public string UpdateQuery
        {
            get
            {
                // The UPDATE text is built from TableName and the same trackers list, so it lines
                // up with the parameters SetParameters adds.
                return Track.GetUpdateQuery(CustomSearch.TableName, trackers);
            }
        }

        public Guid RecordGuid { get { return CustomSearchGuid; } set { CustomSearchGuid = value; } }

        public string RecordFieldName
        {
            get
            {
                return "CustomSearches.CustomSearchGuid";
            }
        }
        public void SetProperties(DbDataReader reader)
        {
            // The Guid is read through ReaderUtils with Guid.Empty passed as a second value, while
            // the other tracks initialise straight from the reader.
            CustomSearchGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "CustomSearchGuid"), Guid.Empty);
            ModuleTrack.InitValue(reader);
            CustomSearchNameTrack.InitValue(reader);
            CustomSearchJsonTrack.InitValue(reader);
        }

        public string SelectQuery
        {
            get
            {
                // There is no WHERE here; CustomSearchCriteria appends a Module filter to this
                // text.
                return @"
SELECT [CustomSearchGuid]
      ,[Module]
      ,[CustomSearchName]      
      ,[CustomSearchJson]
  FROM [dbo].[CustomSearches]
";
            }
        }
        public string GetDeleteQuery(string guidParamName)
        {
            // guidParamName is appended after "@", so callers pass the name without the prefix and
            // must bind a parameter of that name.
            return "DELETE [dbo].[CustomSearches] WHERE CustomSearchGuid =  @" + guidParamName;
        }

        public bool CanDelete(out string reason, System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans)
        {
            reason = "";
            return true;
        }

        public void BeforeDelete(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans)
        {
        }

        public void AfterDelete(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans)
        {
        }

        public void BeforeSave(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans)
        {
        }

        public void AfterSave(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans)
        {
        }
        public static string TableName = "CustomSearches";
        public bool Locked { get; set; }
        public string LockString
        {
            get
            {
                return CustomSearchGuid.ToString();
            }
        }
    }
}
