/*
 * Maps one row of the Versions table onto a DbObject and orders each application's versions by
 * Rank. Ranks are moved with the same next-rank, move-up, move-down and swap steps as in
 * VersionChange, here scoped by ApplicationGuid. GetList returns an application's versions,
 * optionally only ready ones and only those ranked above a given version. DownloadFromPath imports
 * one version from a folder of files named by GUID plus a fixed suffix. It saves the Versions row,
 * deletes its VersionChanges and VersionUpdates rows, then reinserts them from the update-details
 * XML and passes each update's SQL file to VersionUpdate.SaveUpdate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Renronia.Data;
using GalnoBex.Data;

namespace VersionManagement
{
    /// <summary>
    /// Version Data class. Stores version data.
    /// </summary>
    public class VersionData : DbObject, IComparable
    {
        #region Private Members

        const string tableName = "Versions";
        const string recordIDFieldName = "VersionGUID";

        /// <summary>
        /// File-name suffixes appended directly after a GUID's text: the files read below are named
        /// path + "/" + guid + suffix, with no separator between the GUID and the suffix.
        /// </summary>
        internal const string xmlSuffixAllVersion    = "AllVersions.xml";
        internal const string xmlSuffixVersion       = "Version.xml";
        internal const string xmlSuffixUpdateDetails = "UpdateDetails.xml";
        internal const string xmlSuffixUpdateFile    = "UpdateFile.sql";

        private Guid applicationGuid;
        private string minAppVersion;
        private string targetAppVersion;
        private string targetDbVersion;
        private string targetWebVersion;
        private DateTime targetTestDate;
        private DateTime targetLiveDate;
        private string description;
        private bool isReady;
        private bool isInstalled;
        private int rank;
        private DateTime creationDate;

        #endregion

        #region Public Properties

        public Guid VersionGuid
        {
            get { return RecordID; }
            set { RecordID = value; }
        }

        public Guid ApplicationGuid
        {
            get { return applicationGuid; }
            set { applicationGuid = value; }
        }

        public string MinAppVersion
        {
            get { return minAppVersion; }
            set { minAppVersion = value; }
        }

        public string TargetAppVersion
        {
            get { return targetAppVersion; }
            set { targetAppVersion = value; }
        }

        public string TargetDbVersion
        {
            get { return targetDbVersion; }
            set { targetDbVersion = value; }
        }

        public string TargetWebVersion
        {
            get { return targetWebVersion; }
            set { targetWebVersion = value; }
        }

        public DateTime TargetTestDate
        {
            get { return targetTestDate; }
            set { targetTestDate = value; }
        }

        public DateTime TargetLiveDate
        {
            get { return targetLiveDate; }
            set { targetLiveDate = value; }
        }
        
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public bool IsReady
        {
            get { return isReady; }
            set { isReady = value; }
        }

        public bool IsInstalled
        {
            get { return isInstalled; }
            set { isInstalled = value; }
        }

        public int Rank
        {
            get { return rank; }
            set { rank = value; }
        }

        public DateTime CreationDate
        {
            get { return creationDate; }
            set { creationDate = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public VersionData()
        {
            // Hands the table and key column names to the DbObject base; the Guid constructor
            // chains here, so both constructors set them.
            TableName = tableName;
            RecordIDFieldName = recordIDFieldName;
        }

        /// <summary>
        /// Constructor with a record id
        /// </summary>
        public VersionData( Guid versionGuid )
            : this()
        {
            RecordID = versionGuid;
        }

        #endregion

        #region Database Methods

        protected override void AddFieldValues(FieldValuesList values)
        {
            // The base writes its columns first; CreationDate is only read back and is not among
            // the columns written here.
            base.AddFieldValues(values);
            values.AddFieldValue("ApplicationGuid", applicationGuid);
            values.AddFieldValue("MinAppVersion", minAppVersion, 50);
            values.AddFieldValue("TargetAppVersion", targetAppVersion, 50);
            values.AddFieldValue("TargetDbVersion", targetDbVersion, 50);
            values.AddFieldValue("TargetWebVersion", targetWebVersion, 50);
            values.AddFieldValue("TargetTestDate", targetTestDate);
            values.AddFieldValue("TargetLiveDate", targetLiveDate);
            values.AddFieldValue("Description", description);
            values.AddFieldValue("IsReady", isReady);
            values.AddFieldValue("IsInstalled", isInstalled);
            values.AddFieldValue("Rank", rank);
        }

        /// <summary>
        /// Reset the values to their defaults
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            applicationGuid = Guid.Empty;
            minAppVersion = "";
            targetAppVersion = "";
            targetDbVersion = "";
            targetWebVersion = "";
            // DateTime.MinValue stands for an unset target date, both after Clear and when the
            // column is empty on read.
            targetTestDate = DateTime.MinValue;
            targetLiveDate = DateTime.MinValue;
            description = "";
            isReady = false;
            isInstalled = false;
            rank = 0;
            creationDate = DateTime.Now;
        }

        public override void SetPropertiesWithReader(System.Data.Common.DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);

            applicationGuid = SQLUtils.ReadGuid(reader, "ApplicationGuid", Guid.Empty);
            minAppVersion = SQLUtils.ReadString(reader,  "MinAppVersion");
            targetAppVersion = SQLUtils.ReadString(reader, "TargetAppVersion", "");
            targetDbVersion = SQLUtils.ReadString(reader, "TargetDbVersion", "");
            targetWebVersion = SQLUtils.ReadString(reader, "TargetWebVersion", "");
            targetTestDate = SQLUtils.ReadDateTime(reader, "TargetTestDate", DateTime.MinValue);
            targetLiveDate = SQLUtils.ReadDateTime(reader, "TargetLiveDate", DateTime.MinValue);
            description = SQLUtils.ReadString(reader,  "Description", "");
            // The flags are read through ReadLogicalInt into bools; GetList and GetLastVersionDate
            // compare IsReady with 1 in SQL.
            isReady = SQLUtils.ReadLogicalInt(reader,  "IsReady");
            isInstalled = SQLUtils.ReadLogicalInt(reader, "IsInstalled");
            rank = SQLUtils.ReadInt(reader, "Rank", 0);
            creationDate = SQLUtils.ReadDateTime(reader, "CreationDate");
        }

        #endregion

        #region Other Methods

        /// <summary>
        /// Reversed comparison, as in VersionChange: the other object is compared against this one,
        /// so sorting puts higher ranks first and breaks ties by RecordID, also reversed. Any other
        /// type, including null, throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is VersionData)
            {
                VersionData componentData = (VersionData)obj;
                if (componentData.Rank == Rank)
                    return componentData.RecordID.CompareTo(RecordID);
                else
                    return componentData.Rank.CompareTo(Rank);
            }

            throw new ArgumentException("Version.CompareTo() - object is not a Version");
        }

        /// <summary>
        /// Return an SQL string for the request
        /// </summary>
        public static string GetSql( string where, string orderBy )
        {
            // where and orderBy are inserted verbatim, so callers supply the WHERE and ORDER BY
            // keywords; empty strings leave a plain SELECT of the whole table.
            return "SELECT * FROM Versions\r\n" + where + "\r\n" + orderBy;
        }

        public static int GetNextRank(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Guid applicationGuid)
        {
            using (System.Data.Common.DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                // Ranks are counted per application, so each application's versions have their own
                // sequence.
                cmd.CommandText = "SELECT MAX(Rank) AS Rank FROM Versions\r\nWHERE ApplicationGuid = " + SQLUtils.ToQuotedString(applicationGuid);

                using (System.Data.Common.DbDataReader reader = cmd.ExecuteReader())
                {
                    // When a row is read, the next rank is the current maximum plus one; for
                    // existing ranks 2 and 7 it returns 8.
                    if (reader.Read())
                    {
                        return SQLUtils.ReadInt(reader, "Rank") + 1;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
        }

        public static void RankUp( System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Guid versionGuid )
        {
            VersionData version1 = new VersionData();
            VersionData version2 = new VersionData();

            // Loads the version being moved; its Rank and ApplicationGuid anchor the neighbour
            // query below.
            version1.Fetch( connection, trans, VersionData.GetSql( @"WHERE VersionGuid = " + SQLUtils.ToQuotedString(versionGuid), "" ) );

            // Descending order puts the closest lower rank of the same application first. For
            // ranks 1, 2 and 5, moving 5 up swaps it with 2. If nothing ranks lower, Fetch returns
            // false and no update runs.
            if (version2.Fetch( connection, trans, VersionData.GetSql( "WHERE Versions.Rank < " + version1.Rank.ToString() + "\r\nAND Versions.ApplicationGuid = " + SQLUtils.ToQuotedString(version1.ApplicationGuid), "ORDER BY Versions.Rank DESC" ) ))
            {
                SwapRanks( connection, trans, version1, version2 );
            }

        }

        public static void RankDown( System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Guid versionGuid )
        {
            VersionData version1 = new VersionData();
            VersionData version2 = new VersionData();

            version1.Fetch( connection, trans, VersionData.GetSql( @"WHERE VersionGuid = " + SQLUtils.ToQuotedString(versionGuid), "" ) );

            // Ascending order puts the closest higher rank first, so the top-ranked version finds
            // no neighbour and is left unchanged.
            if (version2.Fetch( connection, trans, VersionData.GetSql( "WHERE Versions.Rank > " + version1.Rank.ToString() + "\r\nAND Versions.ApplicationGuid = " + SQLUtils.ToQuotedString(version1.ApplicationGuid), "ORDER BY Versions.Rank" ) ))
            {
                SwapRanks( connection, trans, version1, version2 );
            }
        }


        /// <summary>
        /// Both UPDATEs run in the caller's transaction, each giving one row the other's rank, so
        /// they commit or roll back together.
        /// </summary>
        static void SwapRanks( System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, VersionData versionData1, VersionData versionData2 )
        {
            using (System.Data.Common.DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = "UPDATE Versions SET Rank = " + versionData2.Rank.ToString() + "\r\nWHERE Versions.VersionGuid = " + SQLUtils.ToQuotedString(versionData1.VersionGuid);
                cmd.ExecuteNonQuery();
            }
            using (System.Data.Common.DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = "UPDATE Versions SET Rank = " + versionData1.Rank.ToString() + "\r\nWHERE Versions.VersionGuid = " + SQLUtils.ToQuotedString(versionData2.VersionGuid);
                cmd.ExecuteNonQuery();
            }

            // Mirrors the database swap on the two objects so their Rank values match the rows
            // just written.
            int r = versionData2.Rank;
            versionData2.Rank = versionData1.Rank;
            versionData1.Rank = r;
        }

        /// <summary>
        /// Get a list of version - in ascending order
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="trans"></param>
        /// <param name="applicationGuid"></param>
        /// <param name="lastVersionGuid"></param>
        /// <returns></returns>
        public static List<VersionData> GetList(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Guid applicationGuid, Guid lastVersionGuid)
        {
            // Defaults to only ready versions, in ascending rank.
            return GetList(connection, trans, applicationGuid, lastVersionGuid, false);
        }

        public static List<VersionData> GetList(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Guid applicationGuid, Guid lastVersionGuid, bool includeNotReady)
        {
            // Defaults to ascending rank order.
            return GetList(connection, trans, applicationGuid, lastVersionGuid, includeNotReady, false);
        }

        public static List<VersionData> GetList(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Guid applicationGuid, Guid lastVersionGuid, bool includeNotReady, bool descending)
        {
            List<VersionData> list = new List<VersionData>();

            VersionData version = new VersionData();

            // Each optional filter starts empty and is appended on its own line, so an unused
            // filter just leaves a blank line in the WHERE clause.
            string nextRank = "";
            string isReady = "";
            string desc = "";
            if (descending) desc = " DESC";

            // The rank filter is added only when lastVersionGuid matches a row in Versions. If no
            // row matches, versions of every rank are returned.
            if (version.Fetch(connection, trans, VersionData.GetSql(@"WHERE Versions.VersionGuid = " + SQLUtils.ToQuotedString(lastVersionGuid), "")))
            {
                // Keeps only versions after the given one: if it has rank 3, versions ranked 4 and
                // above are returned and rank 3 itself is excluded.
                nextRank = "AND Versions.Rank > " + version.Rank.ToString();
            }

            // Unless not-ready versions are requested, the list is limited to rows with IsReady =
            // 1.
            if (!includeNotReady)
            {
                isReady = "AND Versions.IsReady = 1";
            }

            using (System.Data.Common.DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                // The two optional filters follow the application condition, each on its own line.
                // With lastVersionGuid at rank 3 and includeNotReady false, the query keeps rows
                // of that application with IsReady = 1 and Rank > 3.
                cmd.CommandText = VersionData.GetSql("WHERE Versions.ApplicationGuid = " + SQLUtils.ToQuotedString(applicationGuid) + "\r\n" + isReady + "\r\n" + nextRank, "ORDER BY Versions.Rank" + desc );

                using (System.Data.Common.DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        VersionData versionData = new VersionData();
                        // Each row gets its own new object, so every list entry is independent.
                        versionData.SetPropertiesWithReader(reader);
                        list.Add(versionData);
                    }
                }
            }
            
            return list;
        }


        /// <summary>
        /// Removes a version's dependent rows from VersionChanges and VersionUpdates; the Versions
        /// row itself is left in place.
        /// </summary>
        public static void DeleteChildren( System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Guid versionGuid )
        {
            using (System.Data.Common.DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = @"DELETE FROM VersionChanges WHERE VersionChanges.VersionGUID = " + SQLUtils.ToQuotedString(versionGuid);
                cmd.ExecuteNonQuery();
            }
            using (System.Data.Common.DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = @"DELETE FROM VersionUpdates WHERE VersionUpdates.VersionGUID = " + SQLUtils.ToQuotedString(versionGuid);
                cmd.ExecuteNonQuery();
            }
        }


        public void DownloadFromPath(Renronia.Data.IDbConnectionFactory factory, string path)
        {
            // The connection comes from the factory and the import runs with no transaction, so
            // each statement stands on its own.
            System.Data.Common.DbConnection connection = factory.CreateConnection();
            try
            {
                SaveUpdateFromFile(path, connection, null, VersionGuid);
            }
            finally
            {
                // The connection is returned to the factory even if the import throws.
                factory.DisposeConnection(connection);
            }
        }

        public static VersionData GetVersionFromFile( string fileName, Guid versionGuid )
        {
            XmlDocument xmlDoc = new XmlDocument();

            // Load throws if the file is missing or is not well-formed XML.
            xmlDoc.Load(fileName);

            List<VersionData> versions = VersionXml.VersionDataFromXml(xmlDoc);
            // Returns the first version VersionXml parses from the document, or null when it finds
            // none.
            if (versions.Count > 0) return versions[0];
            else return null;
        }

        /// <summary>
        /// Load the update details of a version from the file path
        /// </summary>
        /// <param name="path"></param>
        static XmlDocument GetVersionUpdateDetails( string path, Guid versionGuid )
        {
            // Reads path/<versionGuid>UpdateDetails.xml, which holds both the change list and the
            // update list for that version.
            string fileNameUpdateDetails = path + "/" + versionGuid.ToString() + xmlSuffixUpdateDetails;
            XmlDocument xmlUpdate = new XmlDocument();
            xmlUpdate.Load(fileNameUpdateDetails);
            return xmlUpdate;
        }

        static Stream GetVersionUpdateStream( string path, Guid versionUpdateGuid )
        {
            string fileNameUpdateFile = path + "/" + versionUpdateGuid.ToString() + xmlSuffixUpdateFile;
            // Opened read-only; the caller owns the stream and must dispose it, as
            // SaveUpdateFromFile does with a using block.
            Stream stream = new FileStream(fileNameUpdateFile, FileMode.Open, FileAccess.Read);
            stream.Position = 0;
            return stream;
        }

        public static DateTime GetLastVersionDate( System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans )
        {
            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            // Finds the newest change date among ready versions of all applications; TOP 1 with
            // the descending sort returns just that date.
            sql.Append("SELECT Top 1 VersionChanges.CreationDate\r\nFROM VersionChanges\r\nINNER JOIN Versions \r\nON Versions.VersionGuid = VersionChanges.VersionGuid\r\nWHERE Versions.IsReady = 1\r\nORDER BY VersionChanges.CreationDate DESC\r\n");
            // The SQL takes no parameters, so an empty dictionary is passed.
            using (System.Data.Common.DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, trans, sql.ToString(), new Dictionary<string, object>()))
            {
                if (reader.Read())
                {
                    return ReaderUtils.ReadDateTime(reader, "CreationDate");
                }
                else
                {
                    // DateTime.MinValue means no ready version has any change.
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Download and save a version from the file path
        /// </summary>
        /// <param name="path"></param>
        /// <param name="connection"></param>
        /// <param name="trans"></param>
        /// <param name="versionGuid"></param>
        static void SaveUpdateFromFile( string path, System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Guid versionGuid )
        {
            ////
            //// Load the version from file
            ////
            VersionData version = VersionData.GetVersionFromFile(path + "/" + versionGuid.ToString() + xmlSuffixVersion, versionGuid);

            ////
            //// fetch the version from the server if it already exists first
            ////
            VersionData versionDynamic = new VersionData();

            // If the version already exists, only its descriptive fields, Rank and IsReady are
            // copied from the file. ApplicationGuid, IsInstalled and CreationDate keep their
            // database values.
            if (versionDynamic.Fetch(connection, trans, VersionData.GetSql(@"WHERE Versions.VersionGUID = " + SQLUtils.ToQuotedString(versionGuid), "")))
            {
                versionDynamic.MinAppVersion = version.MinAppVersion;
                versionDynamic.TargetAppVersion = version.TargetAppVersion;
                versionDynamic.TargetDbVersion = version.TargetDbVersion;
                versionDynamic.TargetWebVersion = version.TargetWebVersion;
                versionDynamic.TargetTestDate = version.TargetTestDate;
                versionDynamic.TargetLiveDate = version.TargetLiveDate;
                versionDynamic.Description = version.Description;
                versionDynamic.Rank = version.Rank;
                versionDynamic.IsReady = version.IsReady;
                // Marks the object as an existing row, so Save works with the row already stored.
                versionDynamic.InDatabase = true;
            }
            else
            {
                // A new version is taken whole from the file, including its ApplicationGuid, and
                // flagged as not yet in the database.
                versionDynamic = version;
                versionDynamic.InDatabase = false;
            }
            // Marked as modified so Save writes the record in both branches.
            versionDynamic.SetModifiedFlag();
            // The version row is saved before its children are deleted and reloaded, so the rows
            // reinserted below sit under a saved version.
            versionDynamic.Save(connection, trans);

            // delete children
            VersionData.DeleteChildren(connection, trans, versionDynamic.VersionGuid);

            ////
            //// Load the update detail
            ////
            XmlDocument xmlUpdate = GetVersionUpdateDetails(path, versionDynamic.VersionGuid);

            ////
            //// Load the update lists
            ////
            List<VersionChange> changes = VersionXml.VersionChangeFromXml(xmlUpdate);
            // Both lists are parsed from the same UpdateDetails document.
            List<VersionUpdate> updates = VersionXml.VersionUpdateFromXml(xmlUpdate);
            
            ////
            //// Save the updated version
            ////              
            foreach (VersionChange versionChange in changes)
            {
                // The old rows were deleted by DeleteChildren, so every change is flagged as new
                // and saved as a fresh row; running the import again does not duplicate them.
                versionChange.InDatabase = false;
                versionChange.SetModifiedFlag();
                versionChange.Save(connection, trans);
            }
            // Updates are handled after all changes; each is saved as a new row before its SQL
            // file is attached.
            foreach (VersionUpdate versionUpdate in updates)
            {
                versionUpdate.InDatabase = false;
                versionUpdate.SetModifiedFlag();
                versionUpdate.Save(connection, trans);
                // Opens path/<updateGuid>UpdateFile.sql; the using block closes the file even if
                // SaveUpdate throws.
                using (Stream updateStream = GetVersionUpdateStream(path, versionUpdate.VersionUpdateGuid))
                {
                    // VersionUpdate.SaveUpdate gets the connection, transaction, record and SQL
                    // file stream; the record has already been saved above.
                    VersionUpdate.SaveUpdate(connection, trans, versionUpdate, updateStream);
                }
            }
        }


        #endregion
    }
}
