/*
 * Builds a ServerEvents query from an optional category, client and date range, joining the
 * conditions that are present with AND, or with OR when IsOrSearch is set. GetWhere and
 * GetParameters test the same conditions, so every placeholder in the WHERE text has a matching
 * parameter. GetList runs the combined query.
 */
using GalnoBex.Data;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;

namespace Alravik.VisualCasino.BL
{
    public class ServerEventFilter
    {
        public bool IsOrSearch { get; set; } = false;
        public string Category { get; set; } = null;
        public string Client { get; set; } = null;
		public IDateSearchCriteria DateSearch { get; set; } = new DateSearchCriteria();

		public Dictionary<string,object> GetParameters()
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();

            if(DateSearch != null)
            {
                // The date criteria's dictionary becomes the base, and Category and Client are
                // added on top of it.
                parameters = DateSearch.GetParameters("MinDate", "MaxDate");
            }
            if(!string.IsNullOrEmpty(Category))
            {
                parameters.Add("Category", Category);
            }
            if (!string.IsNullOrEmpty(Client))
			{
				parameters.Add("Client", Client);
			}


			return parameters;
        }

		public string GetQuery(DbConnection connection, DbTransaction trans)
		{
            return @"" + ServerEvent.GetSelectFrom + @"
" + GetWhere(connection, trans);
        }

		public string GetWhere(DbConnection connection, DbTransaction trans)
		{
			string retval = "";
			// The first condition opens with "WHERE (" and each later one with the operator; for
			// example, Category plus Client with IsOrSearch false give WHERE (
			// ServerEvents.Category = @Category AND ServerEvents.Client = @Client), with the
			// closing parenthesis added below.
			string andOr = "WHERE (";
			string op = @"
AND";

			if (IsOrSearch)
			{
				op = @"
OR";
			}

			if (!string.IsNullOrEmpty(Category))
			{
                retval += andOr + " ServerEvents.Category = @Category";
				andOr = op;
			}

			if (!string.IsNullOrEmpty(Client))
			{ 
				retval += andOr + " ServerEvents.Client = @Client";
				andOr = op;
			}

			if (DateSearch != null)
			{
				if (DateSearch.DateLimiting)
				{
					retval += andOr + "(" + DateSearch.GetWhere("ServerEvents.CreationDate", "MinDate", "MaxDate") + ") ";
					andOr = op;
				}
			}

			if (retval != "")
			{
				retval += ")";
			}

			return retval;
		}

		public List<ServerEvent> GetList(DbConnection connection, DbTransaction trans)
		{
			List<ServerEvent> retval = new List<ServerEvent>();

			string query = GetQuery(connection, trans);

			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = trans;
				command.CommandText = query;

				command.AddParameters(GetParameters());

				using (DbDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						ServerEvent item = new ServerEvent();
						// The cast needs a SqlClient connection; a reader from any other provider
						// throws InvalidCastException.
						item.SetPropertiesWithReader((SqlDataReader)reader);

						retval.Add(item);
					}
				}
			}

			return retval;
		}
	}
}
