/*
 * Holds one ServerEvents row (category, client, description and build) and supplies the
 * parameterized insert and update SQL, with parameter binding, for the ISaveable/ILoadable
 * pattern. SaveServerEvent is the entry point: it first purges that client's events older than one
 * day, then saves the new event through Saveable.Save in the caller's transaction.
 */
using System;
using System.Data.Common;

using System.Data.SqlClient;


using Renronia.Data;

namespace Alravik.VisualCasino.BL
{
	public class ServerEvent : ISaveable, ILoadable, ILoadableGuid
	{
		private Guid serverEventGuid = Guid.Empty;
		private DateTime creationDate = DateTime.MinValue;
		private string category = "";
		private string client = "";
		private string description = "";
		private string build = "";
		
		public Guid ServerEventGuid
		{
			get
			{
				return serverEventGuid;
			}
			set
			{
				serverEventGuid = value;
			}
		}

		public DateTime CreationDate
		{
			get
			{
				return creationDate;
			}
			set
			{
				creationDate = value;
			}
		}

		public string Category
		{
			get
			{
				return category;
			}
			set
			{
				category = value;
			}
		}

		public string Client
		{
			get
			{
				return client;
			}
			set
			{
				client = value;
			}
		}

		public string Description
		{
			get
			{
				return description;
			}
			set
			{
				description = value;
			}
		}

		public string Build
		{
			get
			{
				return build;
			}
			set
			{
				build = value;
			}
		}

		public ServerEvent()
		{
			// Every field starts at Guid.Empty or an empty string, so a new instance reports
			// IsNew.
			ClearFields();
		}
		
		
		public void ClearFields()
		{
			ServerEventGuid = Guid.Empty;
			CreationDate = DateTime.MinValue;
			Category = "";
			Client = "";
			Description = "";
			Build = "";
		}
		
		public string InsertQuery
		{
			get
			{
				// The server sets CreationDate with GetDate() instead of taking the CreationDate
				// property, and UpdateQuery never changes it.
				string query = @"INSERT INTO ServerEvents
(ServerEventGuid
,CreationDate
,Category
,Client
,Description
,Build
)
VALUES(@ServerEventGuid
,GetDate()
,@Category
,@Client
,@Description
,@Build
)";	
				
				return query;
			}
		}

		
		public string UpdateQuery
		{
			get
			{
				string query = @"UPDATE ServerEvents
SET Category = @Category
,Client = @Client
,Description = @Description
,Build = @Build

WHERE ServerEventGuid = @ServerEventGuid";	
				
				return query;
			}
		}
		
		
		public void SetSaveParameters(SqlCommand command)
		{
			// A Guid is assigned here, so IsNew turns false once parameters are bound, and
			// anything that checks IsNew after this call sees an existing record.
			if(IsNew)
			{
				ServerEventGuid = Guid.NewGuid();
			}

			command.Parameters.AddWithValue("@ServerEventGuid", SQLUtils.GetParamValue(ServerEventGuid));
			command.Parameters.AddWithValue("@Category", SQLUtils.GetParamValue(Category));
			command.Parameters.AddWithValue("@Client", SQLUtils.GetParamValue(Client));
			command.Parameters.AddWithValue("@Description", SQLUtils.GetParamValue(Description));
			command.Parameters.AddWithValue("@Build", SQLUtils.GetParamValue(Build));

		}
		
		public bool IsNew
		{
			// A record is new only while its Guid is empty, and both SetPropertiesWithReader and
			// SetSaveParameters can change that.
			get { return ServerEventGuid.Equals(Guid.Empty); }
		}
		
		
		public void SetPropertiesWithReader(SqlDataReader reader)
		{
			ServerEventGuid = SQLUtils.ReadGuid(reader, "ServerEventGuid");
			CreationDate = SQLUtils.ReadDateTime(reader, "CreationDate");
			Category = SQLUtils.ReadString(reader, "Category");
			Client = SQLUtils.ReadString(reader, "Client");
			Description = SQLUtils.ReadString(reader, "Description");
			Build = SQLUtils.ReadString(reader, "Build");

		}
		
		/// <summary>
		/// ServerEventFilter appends its WHERE clause to this static text; SelectFrom returns the
		/// same text from an instance.
		/// </summary>
		public static string GetSelectFrom
		{
			get
			{
				string query = @"SELECT * 
FROM ServerEvents";	
				
				return query;
			}
		}
		
		public string SelectFrom
		{
			get { return GetSelectFrom; }
		}

		
		public string PrimaryKey
		{
			get
			{
				return "ServerEventGuid";
			}
		}

		public Guid RecordGuid
		{
			get
			{
				return ServerEventGuid;
			}
		}

        public static bool SaveServerEvent(SqlConnection connection, SqlTransaction trans, string category, string client, string description)
        {
            return SaveServerEvent(connection, trans, category, client, description, "");
        }

        public static bool SaveServerEvent(SqlConnection connection, SqlTransaction trans, string category, string client, string description, string build)
        {
            ServerEvent serverEvent = new ServerEvent();
            serverEvent.Category = category;
            serverEvent.Client = client;
            serverEvent.Description = description;
            serverEvent.Build = build;

            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                // GETDATE() - 1 subtracts one day, so only this client's events older than 24
                // hours are purged before the new one is stored.
                command.CommandText = @"DELETE ServerEvents
WHERE Client = @Client
AND ServerEvents.CreationDate < (GETDATE() - 1)";

                DbParameter clientParameter = command.CreateParameter();
                clientParameter.ParameterName = "@Client";
                // A null client is sent as DBNull; a comparison with NULL never matches in SQL, so
                // nothing is deleted in that case.
                clientParameter.Value = (object)client ?? DBNull.Value;
                command.Parameters.Add(clientParameter);

                command.ExecuteNonQuery();
            }

            // The new event is saved in the same transaction as the purge, so both commit or roll
            // back together.
            return Saveable.Save(connection, trans, serverEvent);
        }
	}
}
