/*
 * Keeps one usage record per customer and version in the CIDServerStats table. Each record holds a
 * count, the reporting IP, first and last access times and a running access counter.
 * SaveCIDServerStat finds the existing row for a customer and version through LoadCIDServerStat,
 * or starts a blank one. It then overwrites the count and IP, adds one to the counter and passes
 * the object to Saveable.Save. The ISaveable members supply the insert and update SQL and bind
 * their parameters, and IsNew, which is true while the Guid is empty, tells the two cases apart.
 * GetList returns every row not flagged deleted, sorted by a caller-supplied expression that must
 * first pass a character check.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Renronia.Data;
using GalnoBex.Utils;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// Maps one CIDServerStats row, with ADO.NET readers and commands doing the column mapping by
    /// hand instead of going through a shared base class.
    /// </summary>
    public class CIDServerStat : ISaveable, ILoadable, ILoadableGuid
    {
        #region Properties

        /// <summary>
        /// An empty Guid marks a record that has not been stored yet; SetSaveParameters swaps it
        /// for a fresh Guid at save time.
        /// </summary>
        private Guid cidServerStatGuid;

        public Guid CidServerStatGuid
        {
            get { return cidServerStatGuid; }
            set { cidServerStatGuid = value; }
        }

        private string customer;

        public string Customer
        {
            get { return customer; }
            set { customer = value; }
        }

        private string version;

        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        /// <summary>
        /// Replaced on every SaveCIDServerStat call with the latest reported value; it is not
        /// accumulated.
        /// </summary>
        private int cidCount;

        public int CidCount
        {
            get { return cidCount; }
            set { cidCount = value; }
        }

        /// <summary>
        /// Starts as the local DateTime.Now, but neither SQL statement binds it; the INSERT stamps
        /// it with the server's GetDate(), so the stored value appears only after the row is
        /// reloaded.
        /// </summary>
        private DateTime firstAccess;

        public DateTime FirstAccess
        {
            get { return firstAccess; }
            set { firstAccess = value; }
        }

        /// <summary>
        /// Like FirstAccess, the in-memory value is never sent; each insert and update sets
        /// LastAccess to the server's GetDate().
        /// </summary>
        private DateTime lastAccess;

        public DateTime LastAccess
        {
            get { return lastAccess; }
            set { lastAccess = value; }
        }

        /// <summary>
        /// Read as a 64-bit value, and raised by exactly one on each SaveCIDServerStat call, so a
        /// row created by that method starts at 1.
        /// </summary>
        private long accessCounter;

        public long AccessCounter
        {
            get { return accessCounter; }
            set { accessCounter = value; }
        }

        private bool isDeleted;

        public bool IsDeleted
        {
            get { return isDeleted; }
            set { isDeleted = value; }
        }

        private string ip;

        public string IP
        {
            get { return ip; }
            set { ip = value; }
        }

        public string Downtime
        {
            // Time elapsed since LastAccess, measured against this machine's clock; for example, a
            // LastAccess of 10:00 read at 10:45 passes a 45-minute span to ToReadableString.
            get { return DateTimeHelper.ToReadableString(DateTime.Now.Subtract(LastAccess)); }
        }

        #endregion Properties

        #region Constructors

        public CIDServerStat()
        {
            // Starting from ClearFields gives every new instance an empty Guid, so IsNew is true
            // until a save assigns one.
            ClearFields();
        }

        #endregion Constructors

        #region Methods

        #region Fields

        /// <summary>
        /// Clears the fields.
        /// </summary>
        public void ClearFields()
        {
            // Resetting the Guid to empty is what makes the next save an INSERT rather than an
            // UPDATE of the previous row.
            cidServerStatGuid = Guid.Empty;
            customer = "";
            version = "";
            cidCount = 0;
            firstAccess = DateTime.Now;
            lastAccess = DateTime.Now;
            accessCounter = 0;
            isDeleted = false;
            ip = "";
        }

        #endregion Fields

        #region ISaveable Members

        /// <summary>
        /// Gets the insert query.
        /// </summary>
        /// <value>The insert query.</value>
        public string InsertQuery
        {
            get
            {
                // FirstAccess and LastAccess are filled by GetDate() on the server; the other
                // values come from the parameters bound in SetSaveParameters.
                return @"
INSERT INTO [dbo].[CIDServerStats]
           ([CIDServerStatGuid]
           ,[Customer]
           ,[Version]
           ,[CIDCount]
           ,[FirstAccess]
           ,[LastAccess]
           ,[AccessCounter]
           ,[IsDeleted]
           ,[IP]
)
     VALUES
           (@CidServerStatGuid
           ,@Customer
           ,@Version
           ,@CIDCount
           ,GetDate()
           ,GetDate()
           ,@AccessCounter
           ,@IsDeleted
           ,@IP
)";
            }
        }

        /// <summary>
        /// Gets the update query.
        /// </summary>
        /// <value>The update query.</value>
        public string UpdateQuery
        {
            get
            {
                // FirstAccess is left out, so it keeps the time of the original insert; LastAccess
                // is refreshed, and the row is located by its Guid.
                return @"UPDATE [dbo].[CIDServerStats]
   SET Customer = @Customer
      ,Version = @Version
      ,CIDCount = @CIDCount
      ,LastAccess = GetDate()
      ,AccessCounter = @AccessCounter
      ,IsDeleted = @IsDeleted
      ,IP = @IP
 WHERE CIDServerStatGuid = @CIDServerStatGuid";
            }
        }

        /// <summary>
        /// Sets the save parameters.
        /// </summary>
        /// <param name="command">The command.</param>
        public void SetSaveParameters(SqlCommand command)
        {
            // The new Guid is created during parameter binding, so this call changes the object's
            // identity; after it, IsNew reports false for this object.
            if (IsNew)
            {
                CidServerStatGuid = Guid.NewGuid();
            }
            command.Parameters.AddWithValue("@CidServerStatGuid", SQLUtils.GetParamValue(CidServerStatGuid));
            command.Parameters.AddWithValue("@Customer", SQLUtils.GetParamValue(Customer));
            command.Parameters.AddWithValue("@Version", SQLUtils.GetParamValue(Version));
            command.Parameters.AddWithValue("@CIDCount", SQLUtils.GetParamValue(CidCount));
            command.Parameters.AddWithValue("@AccessCounter", AccessCounter);
            command.Parameters.AddWithValue("@IsDeleted", SQLUtils.GetParamValue(IsDeleted));
            command.Parameters.AddWithValue("@IP", SQLUtils.GetParamValue(IP));
        }

        /// <summary>
        /// Gets a value indicating whether this instance is new.
        /// </summary>
        /// <value><c>true</c> if this instance is new; otherwise, <c>false</c>.</value>
        public bool IsNew
        {
            // The only test for newness is an empty Guid, so a record loaded from the database is
            // never new.
            get { return CidServerStatGuid.Equals(Guid.Empty); }
        }

        #endregion ISaveable Members

        #region ILoadable Members

        /// <summary>
        /// Sets the properties with reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public void SetPropertiesWithReader(SqlDataReader reader)
        {
            // Fills the fields directly from the current row by column name; IsDeleted is read as
            // an integer flag and turned into a bool.
            cidServerStatGuid = SQLUtils.ReadGuid(reader, "CIDServerStatGUID");
            customer = SQLUtils.ReadString(reader, "Customer");
            version = SQLUtils.ReadString(reader, "Version");
            cidCount = SQLUtils.ReadInt(reader, "CIDCount");
            firstAccess = SQLUtils.ReadDateTime(reader, "FirstAccess");
            lastAccess = SQLUtils.ReadDateTime(reader, "LastAccess");
            accessCounter = SQLUtils.ReadInt64(reader, "AccessCounter");
            isDeleted = SQLUtils.ReadLogicalInt(reader, "IsDeleted");
            ip = SQLUtils.ReadString(reader, "IP");
        }

        /// <summary>
        /// Gets the select from.
        /// </summary>
        /// <value>The select from.</value>
        public static string GetSelectFrom
        {
            get
            {
                // Static so that LoadCIDServerStat and GetList can append their own WHERE and
                // ORDER BY clauses; the instance SelectFrom returns the same text.
                return @"SELECT * 
FROM CIDServerStats";
            }
        }

        /// <summary>
        /// Gets the select from.
        /// </summary>
        /// <value>The select from.</value>
        public string SelectFrom
        {
            get { return GetSelectFrom; }
        }

        #endregion ILoadable Members

        #region ILoadableGuid Members

        /// <summary>
        /// Gets the primary key.
        /// </summary>
        /// <value>The primary key.</value>
        public string PrimaryKey
        {
            // Column name of the key, paired with RecordGuid for loading by Guid.
            get { return "CIDServerStatGUID"; }
        }

        #endregion ILoadableGuid Members

        public Guid RecordGuid
        {
            get { return CidServerStatGuid; }
        }

        /// <summary>
        /// Saves the CID server stat.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="trans">The trans.</param>
        /// <param name="customer">The customer.</param>
        /// <param name="version">The version.</param>
        /// <param name="cidCount">The cid count.</param>
        /// <param name="ip">The ip.</param>
        public static bool SaveCIDServerStat(SqlConnection connection, SqlTransaction trans, String customer, String version, String cidCount, String ip)
        {
            // A failed parse leaves cc at 0; for example, "12" gives 12, while "abc" or null gives
            // 0 and still saves a record.
            int cc = 0;
            int.TryParse(cidCount, out cc);
            return SaveCIDServerStat(connection, trans, customer, version, cc, ip);
        }

        /// <summary>
        /// Saves the CID server stat.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="trans">The trans.</param>
        /// <param name="customer">The customer.</param>
        /// <param name="version">The version.</param>
        /// <param name="cidCount">The cid count.</param>
        /// <param name="ip">The ip.</param>
        public static bool SaveCIDServerStat(SqlConnection connection, SqlTransaction trans, String customer, String version, int cidCount, String ip)
        {
            // Only null is replaced, not an empty string. The substitute name becomes the lookup
            // key, so unnamed reports from the same IP and version share one row.
            if (customer == null)
            {
                customer = "Unknown " + ip;
            }
            // Either the stored row or a blank object holding only customer and version; in the
            // blank case the Guid is empty, so the save inserts and the counter goes from 0 to 1.
            CIDServerStat stat = LoadCIDServerStat(connection, trans, customer, version);
            stat.cidCount = cidCount;
            stat.ip = ip;
            stat.accessCounter++;
            return Saveable.Save(connection, trans, stat);
        }

        /// <summary>
        /// Loads the CID server stat.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="trans">The trans.</param>
        /// <param name="customer">The customer.</param>
        /// <param name="version">The version.</param>
        /// <returns>CIDServerStat</returns>
        public static CIDServerStat LoadCIDServerStat(SqlConnection connection, SqlTransaction trans, String customer, String version)
        {
            // The lookup runs on the caller's connection and transaction, so it sees rows written
            // earlier in the same transaction.
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = @GetSelectFrom + @"
WHERE Customer = @Customer
AND Version = @Version
";
                GalnoBex.Data.ConnectionUtils.AddParameter(command, "Customer", customer);
                GalnoBex.Data.ConnectionUtils.AddParameter(command, "Version", version);

                using (DbDataReader reader = command.ExecuteReader())
                {
                    CIDServerStat ret = new CIDServerStat();
                    // The query has no IsDeleted filter, so a row flagged deleted is reused and
                    // keeps its flag. If several rows match, only the first one the database
                    // returns is used.
                    if (reader.Read())
                    {
                        // The cast requires a SqlClient connection; another provider's reader
                        // would throw InvalidCastException here.
                        ret.SetPropertiesWithReader((SqlDataReader)reader);
                    }
                    else
                    {
                        // With no match, only the lookup keys are set and every other field keeps
                        // its ClearFields default.
                        ret.Customer = customer;
                        ret.Version = version;
                    }
                    return ret;
                }
            }
        }

        /// <summary>
        /// Gets the list.
        /// </summary>
        /// <param name="dbConnectionFactory">The db connection factory.</param>
        /// <returns>List[CidServerStat]</returns>
        public static List<CIDServerStat> GetList(IDbConnectionFactory dbConnectionFactory, String sort)
        {
            List<CIDServerStat> list = new List<CIDServerStat>();
            // The connection comes from the factory and is handed back in the finally block even
            // when the query throws.
            DbConnection connection = dbConnectionFactory.CreateConnection();
            try
            {
                string sortExpression = sort;
                // The sort text may contain only letters, digits, underscore, square brackets,
                // commas and spaces. For example, "LastAccess DESC" passes, while "Customer;"
                // fails on the semicolon and, like null or empty, falls back to Customer.
                if (string.IsNullOrEmpty(sortExpression) || !Regex.IsMatch(sortExpression, @"^[A-Za-z0-9_\[\], ]+$"))
                {
                    sortExpression = "Customer";
                }

                // Soft-deleted rows are excluded here, unlike in LoadCIDServerStat.
                string sql = @GetSelectFrom + @"
WHERE IsDeleted = 0
ORDER BY " + sortExpression;
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            CIDServerStat a = new CIDServerStat();
                            // Each row gets its own instance; the cast again assumes a SqlClient
                            // reader.
                            a.SetPropertiesWithReader((SqlDataReader)reader);
                            list.Add(a);
                        }
                    }
                }
            }
            finally
            {
                dbConnectionFactory.DisposeConnection(connection);
            }

            return list;
        }

        #endregion Methods
    }
}
