/*
 * Maps one row of the IDRecords table onto an object. The scalar columns are added in
 * AddFieldValues and read back in SetPropertiesWithReader, while the binary Data column is written
 * on its own by SaveChildren through a parameterized UPDATE keyed on the record GUID. Fetch runs a
 * stored procedure for a person GUID, fills the fields from the first row, closes the reader and
 * then fetches children. IsCompatibleFRVersion checks a version string against a static list, and
 * GetIdRecordDataGuid looks up a person's record GUID without loading the row. Dispose only drops
 * the reference to the data array.
 */
using Renronia;
using Renronia.Data;
using Alravik.VisualCasino.SourceFoundationSDK8_4;
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;


namespace Alravik.VisualCasino.BL
{
    public class IdRecordData : DbObject, IDisposable
    {
        public const string CurrentFRVersion = "8.4";
        /// <summary>
        /// Entries are compared as trimmed strings, not as numbers, so " 8.4 " matches "8.4" but
        /// "6.0" does not match "6.000000".
        /// </summary>
        public static string[] CompatibleFRVersions = 
        {
            "6.000000",
            "8.4",
        };

        /// <summary>
        /// True if the given fr version is one of the compatible versions
        /// </summary>
        /// <param name="frVersion"></param>
        /// <returns></returns>
        public static bool IsCompatibleFRVersion( string frVersion )
        {
            // A null argument throws on Trim; an empty or unlisted string falls through to false.
            foreach ( string version in CompatibleFRVersions )
            {
                if ( frVersion.Trim() == version.Trim() )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Both names are handed to the base class in the constructor, and the key column name is
        /// also read back in GetIdRecordDataGuid.
        /// </summary>
        const string tableName = "IDRecords";
        const string recordIDFieldName = "IDRecordGUID";

        // Data Members
        #region Properties
        #region IdRecordGuid
        public Guid IdRecordGuid
        {
            // Aliases the inherited RecordID, so assigning it changes which row SaveChildren
            // updates.
            get
            {
                return RecordID;
            }
            set
            {
                RecordID = value;
            }
        }
        #endregion

        #region PersonGuid
        Guid personGuid;
        public Guid PersonGuid
        {
            get
            {
                return personGuid;
            }
            set
            {
                personGuid = value;
            }
        }
        #endregion

        #region DatabaseID
        int databaseId;
        public int DatabaseId
        {
            get
            {
                return databaseId;
            }
            set
            {
                databaseId = value;
            }
        }
        #endregion

        #region PersonId
        int personId;
        public int PersonId
        {
            get
            {
                return personId;
            }
            set
            {
                personId = value;
            }
        }
        #endregion

        #region TransactionID
        int transactionId;
        public int TransactionId
        {
            get
            {
                return transactionId;
            }
            set
            {
                transactionId = value;
            }
        }
        #endregion

        #region FRVersion
        /// <summary>
        /// Starts as an empty string so a new record writes "" rather than null to FRVersion.
        /// </summary>
        string frVersion = "";
        public string FRVersion
        {
            get
            {
                return frVersion;
            }
            set
            {
                frVersion = value;
            }
        }
        #endregion

        #region Data
        /// <summary>
        /// Not part of AddFieldValues: it is loaded in SetPropertiesWithReader and written
        /// separately by SaveChildren.
        /// </summary>
        byte[] data;
        public byte[] Data
        {
            get
            {
                return data;
            }
            set
            {
                data = value;
            }
        }
        #endregion

        #region IdRecordHandle
        IntPtr idRecordHandle = IntPtr.Zero;
        public IntPtr IdRecordHandle
        {
            get
            {
                return idRecordHandle;
            }
            set
            {
                idRecordHandle = value;
            }
        }
        #endregion

        #region FacialRecognitionError
        FacialRecognitionError facialRecognitionError;
        public FacialRecognitionError FacialRecognitionError
        {
            get
            {
                return facialRecognitionError;
            }
            set
            {
                facialRecognitionError = value;
            }
        }
        #endregion
        #endregion

        #region Methods

        #region Constructor (IdRecordData)
        public IdRecordData( int databaseId, int personId )
        {
            // These are set first so that the base class works against IDRecords keyed by
            // IDRecordGUID from the start.
            TableName = tableName;
            RecordIDFieldName = recordIDFieldName;

            this.databaseId = databaseId;
            this.personId = personId;
        }

        ~IdRecordData()
        {
            Dispose( false );
        }

        /// <summary>
        /// Runs on both the Dispose and finalizer paths, and in either case only releases the
        /// reference to the blob.
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            data = null;
        }

        public void Dispose()
        {
            Dispose( true );
            // After an explicit Dispose the finalizer is skipped, since it would have nothing left
            // to do.
            GC.SuppressFinalize( this );
        }
        #endregion

        #region AddFieldValues
        /// <summary>
        /// Base fields go first, and the five columns added here must use the same names that
        /// SetPropertiesWithReader reads.
        /// </summary>
        protected override void AddFieldValues( FieldValuesList values )
        {
            base.AddFieldValues( values );
            values.AddFieldValue( "PersonGUID", personGuid );
            values.AddFieldValue( "DatabaseID", databaseId );
            values.AddFieldValue( "PersonID", personId );
            values.AddFieldValue( "TransactionID", transactionId );
            values.AddFieldValue( "FRVersion", frVersion );
        }
        #endregion

        #region Clear
        public override void Clear()
        {
            base.Clear();

            personGuid = Guid.Empty;
            databaseId = 0;
            personId = 0;
            transactionId = 0;
            frVersion = "";
            // An empty array rather than null, so a later save writes a zero-length blob.
            data = new byte[0];
        }
        #endregion

        #region SetPropertiesWithReader
        public override void SetPropertiesWithReader( DbDataReader reader )
        {
            // Fetch opens its reader with SequentialAccess, so these reads, base fields included,
            // have to follow the column order of the procedure's result set, with Data read last.
            base.SetPropertiesWithReader( reader );

            personGuid = SQLUtils.ReadGuid( reader, "PersonGUID" );
            databaseId = SQLUtils.ReadInt( reader, "DatabaseID" );
            personId = SQLUtils.ReadInt( reader, "PersonID" );
            transactionId = SQLUtils.ReadInt( reader, "TransactionID" );
            frVersion = SQLUtils.ReadString( reader, "FRVersion" );
            
            using ( MemoryStream stream = SQLUtils.ReadBlob( reader, "Data" ) )
            {
                // ToArray copies the blob into a new array, so data stays valid after the stream
                // is disposed.
                data = stream.ToArray();
            }
        }
        #endregion

        // Methods
        #region Fetch
        public bool Fetch( DbConnection connection, Guid personGuid )
        {
            // Runs outside any transaction.
            return Fetch( connection, null, personGuid );
        }

        public bool Fetch( DbConnection connection, DbTransaction transaction, Guid personGuid )
        {
            bool result = false;
            string sql = "EXEC FetchIDRecordByPersonGUID @PersonGUID = " + Toolkit.GuidToQuotedStr( personGuid );

            using ( DbCommand command = connection.CreateCommand() )
            {
                command.CommandText = sql;
                command.Transaction = transaction;
                
                using ( DbDataReader reader = command.ExecuteReader( System.Data.CommandBehavior.SequentialAccess ) )
                {
                    // Only the first row is used; with no row the fields are left as they were and
                    // false is returned.
                    if ( reader.Read() )
                    {
                        SetPropertiesWithReader( reader );
                        // The reader is closed before FetchChildren so the connection is free to
                        // run further commands.
                        reader.Close();
                        // Fetch Children Objects
                        FetchChildren( connection, transaction );

                        result = true;
                    }
                }

            }
            return result;
        }

        /// <summary>
        /// Adds nothing of its own and only passes through to the base implementation.
        /// </summary>
        public override void FetchChildren( DbConnection con, DbTransaction tx )
        {
            base.FetchChildren( con, tx );
        }
        #endregion

        #region Save
        #region SaveChildren
        protected override void SaveChildren( DbConnection con, DbTransaction tx, bool commitChanges )
        {
            // Skips the write when the record is unchanged and already stored; the UPDATE changes
            // nothing if no row has this RecordID yet.
            if ( IsModified || !InDatabase )
            {
                using ( DbCommand command = con.CreateCommand() )
                {
                    command.Transaction = tx;

                    // Data
                    command.CommandText = "UPDATE IDRecords SET Data = @Data WHERE IDRecordGUID = " + Toolkit.GuidToQuotedStr( RecordID );

                    DbParameter blobParam = command.CreateParameter();
                    blobParam.ParameterName = "@Data";
                    blobParam.DbType = System.Data.DbType.Binary;
                    blobParam.Direction = System.Data.ParameterDirection.Input;
                    // A null array is sent as zero-length binary, so the column becomes empty
                    // rather than NULL.
                    if ( data == null )
                    {
                        blobParam.Size = 0;
                        blobParam.Value = new byte[0];
                    }
                    else
                    {
                        // Size follows the array length, e.g. a 2048-byte template gives Size
                        // 2048.
                        blobParam.Size = data.Length;
                        blobParam.Value = data;
                    }

                    command.Parameters.Add( blobParam );

                    command.ExecuteNonQuery();

                    // Clears the parameter's reference to the array once the command has run.
                    blobParam.Value = null;
                }
            }
        }
        #endregion

        #endregion

        #region GetIdRecordDataGuid
        /// <summary>
        /// Returns the first matching record GUID for the person, or Guid.Empty when there is none,
        /// without loading the rest of the row.
        /// </summary>
        public static Guid GetIdRecordDataGuid( DbConnection connection, DbTransaction trans, Guid personGuid )
        {
            DbCommand command = connection.CreateCommand();
            command.Transaction = trans;
            command.CommandText = "SELECT IDRecordGUID \r\nFROM IDRecords\r\nWHERE IDRecords.PersonGUID = " + SQLUtils.ToQuotedString( personGuid );

            DbDataReader reader = command.ExecuteReader();
            try
            {
                if ( reader.Read() )
                {
                    return SQLUtils.ReadGuid( reader, recordIDFieldName );
                }
                return Guid.Empty;
            }
            finally
            {
                // Runs on both return paths, so the reader is closed whether or not a row was
                // found.
                reader.Close();
            }
        }
        #endregion
        #endregion
    }

}
