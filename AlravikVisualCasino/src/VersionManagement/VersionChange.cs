/*
 * Maps one row of the VersionChanges table onto a DbObject: AddFieldValues lists the columns it
 * writes and SetPropertiesWithReader reads them back. Rank orders the changes within one version.
 * GetNextRank finds the value for a new entry, RankUp and RankDown find the neighbouring change in
 * the same version, and SwapRanks exchanges the two ranks in the database and in memory. GetSql
 * builds the SELECT text that Fetch and GetList run. Every database method takes the caller's
 * connection and transaction, so several calls can share one transaction.
 */
using System;
using System.Collections.Generic;
using Renronia.Data;
using GalnoBex.Data;

namespace VersionManagement
{
    /// <summary>
    /// VersionChange Data class. Stores VersionChange data.
    /// </summary>
    public class VersionChange : DbObject, IComparable
    {
        #region Private Members

        const string tableName = "VersionChanges";
        const string recordIDFieldName = "VersionChangeGUID";

        private Guid versionGuid;
        private string title;
        private string description;
        private int rank;
        private DateTime creationDate;

        #endregion

        #region Public Properties

        public Guid VersionChangeGuid
        {
            get { return RecordID; }
            set { RecordID = value; }
        }

        public Guid VersionGuid
        {
            get { return versionGuid; }
            set { versionGuid = value; }
        }

        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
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
        public VersionChange()
        {
            // Hands the table and key column names to the DbObject base; the Guid constructor
            // chains here, so both constructors set them.
            TableName = tableName;
            RecordIDFieldName = recordIDFieldName;
        }

        /// <summary>
        /// Constructor with a record id
        /// </summary>
        public VersionChange(Guid versionChangeGuid)
            : this()
        {
            // Only the key is set; the other fields stay at their defaults until the record is
            // fetched or filled in.
            RecordID = versionChangeGuid;
        }

        #endregion

        #region Database Methods

        protected override void AddFieldValues(FieldValuesList values)
        {
            // The base writes its own columns first. CreationDate is not in the list below, so it
            // is only ever read back and never written here.
            base.AddFieldValues(values);
            values.AddFieldValue("VersionGuid", versionGuid);
            values.AddFieldValue("Title", title, 50);
            values.AddFieldValue("Description", description, 1000);
            values.AddFieldValue("Rank", rank);
        }

        /// <summary>
        /// Reset the values to their defaults
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            versionGuid = Guid.Empty;
            title = "";
            description = "";
            rank = 0;
            // Clear stamps the current time. SetPropertiesWithReader then uses whatever
            // creationDate already holds as its fallback when the column gives no value.
            creationDate = DateTime.Now;
        }

        public override void SetPropertiesWithReader(System.Data.Common.DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            // Each column falls back to a default, so a record read from a narrower query still
            // ends up with usable values.
            versionGuid = SQLUtils.ReadGuid(reader, "VersionGuid", Guid.Empty);
            title = SQLUtils.ReadString(reader,  "Title", "");
            description = SQLUtils.ReadString(reader,  "Description", "");
            rank = SQLUtils.ReadInt(reader, "Rank", 0);
            // The fallback is the field's current value rather than a fixed constant, so a missing
            // CreationDate keeps the date already held.
            creationDate = SQLUtils.ReadDateTime(reader, "CreationDate", creationDate);
        }

        #endregion

        #region Other Methods

        /// <summary>
        /// Compares the other object against this one, which reverses the usual order. When
        /// this.Rank is 2 and the other's is 5, the result is 5.CompareTo(2) = 1, so this sorts
        /// after it. Higher ranks therefore come first, and equal ranks fall back to RecordID, also
        /// reversed. Any non-VersionChange argument, including null, throws.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is VersionChange)
            {
                VersionChange componentData = (VersionChange)obj;
                if (componentData.Rank == Rank)
                    return componentData.RecordID.CompareTo(RecordID);
                else
                    return componentData.Rank.CompareTo(Rank);
            }

            throw new ArgumentException("VersionChange.CompareTo() - object is not a Version Change");
        }

        /// <summary>
        /// Return an SQL string for the request
        /// </summary>
        public static string GetSql( string where, string orderBy )
        {
            // The where and orderBy texts are inserted verbatim, so callers must include the WHERE
            // and ORDER BY keywords themselves; passing "" for orderBy leaves the natural order.
            return "SELECT * FROM VersionChanges\r\n" + where + "\r\n" + orderBy;
        }

        public static int GetNextRank(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Guid versionGuid)
        {
            using (System.Data.Common.DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                // MAX is taken only over changes of the given version, so ranks count up
                // separately inside each version.
                cmd.CommandText = "SELECT MAX(Rank) AS Rank FROM VersionChanges\r\nWHERE VersionChanges.VersionGuid = " + SQLUtils.ToQuotedString(versionGuid);

                using (System.Data.Common.DbDataReader reader = cmd.ExecuteReader())
                {
                    // When a row is read, the next rank is the current maximum plus one; for
                    // existing ranks 0, 1 and 4 it returns 5.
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

        public static void RankUp( System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Guid versionChangeGuid )
        {
            VersionChange change1 = new VersionChange();
            VersionChange change2 = new VersionChange();

            // Loads the change being moved so its Rank and VersionGuid can anchor the neighbour
            // query below.
            change1.Fetch( connection, trans, VersionChange.GetSql( @"WHERE VersionChangeGuid = " + SQLUtils.ToQuotedString(versionChangeGuid), "" ) );

            // The neighbour is the closest lower rank in the same version, because the query
            // orders by Rank descending. For ranks 1, 3 and 4, moving the change at 4 up finds 3.
            // If nothing ranks lower, Fetch returns false and nothing changes.
            if (change2.Fetch( connection, trans, VersionChange.GetSql( "WHERE VersionChanges.Rank < " + change1.Rank.ToString() + "\r\nAND VersionChanges.VersionGUID = " + SQLUtils.ToQuotedString(change1.VersionGuid), "ORDER BY VersionChanges.Rank DESC" ) ))
            {
                SwapRanks( connection, trans, change1, change2 );
            }
        }

        public static void RankDown( System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Guid versionChangeGuid )
        {
            VersionChange change1 = new VersionChange();
            VersionChange change2 = new VersionChange();

            change1.Fetch( connection, trans, VersionChange.GetSql( @"WHERE VersionChangeGuid = " + SQLUtils.ToQuotedString(versionChangeGuid), "" ) );

            // Mirror of RankUp: the query lists higher ranks in ascending order, so the closest
            // higher rank in the same version comes first. The change with the highest rank finds
            // no neighbour and stays where it is.
            if (change2.Fetch( connection, trans, VersionChange.GetSql( "WHERE VersionChanges.Rank > " + change1.Rank.ToString() + "\r\nAND VersionChanges.VersionGUID = " + SQLUtils.ToQuotedString(change1.VersionGuid), "ORDER BY VersionChanges.Rank" ) ))
            {
                SwapRanks( connection, trans, change1, change2 );
            }
        }

        /// <summary>
        /// Runs two UPDATEs in the caller's transaction, giving each row the other's rank, so they
        /// commit or roll back together.
        /// </summary>
        static void SwapRanks( System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, VersionChange versionChange1, VersionChange versionChange2 )
        {
            using (System.Data.Common.DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = "UPDATE VersionChanges SET Rank = " + versionChange2.Rank.ToString() + "\r\nWHERE VersionChanges.VersionChangeGuid = " + SQLUtils.ToQuotedString(versionChange1.VersionChangeGuid);
                cmd.ExecuteNonQuery();
            }
            using (System.Data.Common.DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = "UPDATE VersionChanges SET Rank = " + versionChange1.Rank.ToString() + "\r\nWHERE VersionChanges.VersionChangeGuid = " + SQLUtils.ToQuotedString(versionChange2.VersionChangeGuid);
                cmd.ExecuteNonQuery();
            }

            // Swaps the in-memory ranks too, so both objects match the rows just updated; for
            // ranks 3 and 4 the objects end up holding 4 and 3.
            int r = versionChange2.Rank;
            versionChange2.Rank = versionChange1.Rank;
            versionChange1.Rank = r;
        }

        /// <summary>
        /// Get a list of version changes - in ascending order
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="trans"></param>
        /// <param name="versionGuid"></param>
        /// <returns></returns>
        public static List<VersionChange> GetList(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Guid versionGuid)
        {
            // Ascending by Rank, so the lowest-ranked change comes first.
            return GetList(connection, trans, versionGuid, false);
        }

        public static List<VersionChange> GetList(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Guid versionGuid, bool descending)

        {
            List<VersionChange> list = new List<VersionChange>();

            using (System.Data.Common.DbCommand cmd = connection.CreateCommand())
            {
                string desc = "";
                // The leading space keeps DESC separate from the Rank column name in the ORDER BY
                // clause.
                if (descending) desc = " DESC";

                cmd.Transaction = trans;
                cmd.CommandText = VersionChange.GetSql(@"WHERE VersionChanges.VersionGuid = " + SQLUtils.ToQuotedString(versionGuid), "ORDER BY VersionChanges.Rank" + desc );

                using (System.Data.Common.DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        VersionChange versionChange = new VersionChange();
                        // A new object is filled for each row, so every list entry is independent
                        // and carries its own RecordID.
                        versionChange.SetPropertiesWithReader(reader);
                        list.Add(versionChange);
                    }
                }
            }
            
            return list;
        }

        #endregion
    }
}
