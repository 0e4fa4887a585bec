using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Data.Common;


namespace GalnoBex.Data
{
    /// <summary>
    /// Extension methods that build typed parameters and run commands. Every method here that
    /// creates a command disposes it.
    /// </summary>
    public static class ConnectionUtils
    {
        #region Command Methods

        /// <summary>
        /// Adds the input parameters.  Parameter names are used as given.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="parameters">The parameters.</param>
        public static void AddParameters(this DbCommand command, Dictionary<string, object> parameters)
        {
            // A null dictionary adds nothing, so callers can pass null when there are no
            // parameters.
            if (parameters == null) return;

            foreach (string key in parameters.Keys)
            {
                // Names go to the command exactly as keys appear, with no prefix added.
                AddParameter(command, key, parameters[key]);
            }
        }

        /// <summary>
        /// Adds the output parameters.  Parameter names need to include the ParameterIndicator character (ex. "@")
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="parameters">The parameters.</param>
        public static void AddOutputParameters(this DbCommand command, Dictionary<string, object> parameters)
        {
            if (parameters == null) return;

            foreach (string key in parameters.Keys)
            {
                AddParameter(command, key, parameters[key], ParameterDirection.Output);
            }
        }

        /// <summary>
        /// Adds the parameter.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static DbParameter AddParameter(this DbCommand command, String parameterName, object value)
        {
            return AddParameter(command, parameterName, value, ParameterDirection.Input);
        }

        /// <summary>
        /// Adds the parameter.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <param name="value">The value.</param>
        /// <param name="direction">The direction.</param>
        /// <returns></returns>
        public static DbParameter AddParameter(this DbCommand command, String parameterName, object value, ParameterDirection direction)
        {
            // The DbType comes from the runtime type of the value. A null value becomes DBNull and
            // keeps the provider's default DbType.
            var param = command.CreateParameter();
            param.ParameterName = parameterName;
            param.Direction = direction;

            if (value == null)
                param.Value = DBNull.Value;
            else
                param.Value = value;

            if (value != null)
                if (value.GetType().IsEnum)
                {
                    // Enums are sent as their name, not their number: DayOfWeek.Monday is sent as
                    // "Monday".
                    param.DbType = DbType.String;
                    param.Value = value.ToString();
                }
                else
                    switch (Type.GetTypeCode(value.GetType()))
                    {
                        case TypeCode.Boolean:
                            param.DbType = DbType.Boolean;
                            break;
                        case TypeCode.Byte:
                            param.DbType = DbType.Byte;
                            break;
                        // The DbType is String but the value stays a char.
                        case TypeCode.Char:
                            param.DbType = DbType.String;
                            break;
                        case TypeCode.DBNull:
                            param.DbType = DbType.Object;
                            break;
                        case TypeCode.DateTime:
                            param.DbType = DbType.DateTime;
                            // DateTime.MinValue stands for "no date" and is stored as NULL. This
                            // matches GetStartDate returning MinValue when dates are not limited.
                            if (DateTime.MinValue.Equals((DateTime)value))
                            {
                                param.Value = DBNull.Value;
                            }
                            break;
                        case TypeCode.Decimal:
                            param.DbType = DbType.Decimal;
                            break;
                        case TypeCode.Double:
                            param.DbType = DbType.Double;
                            break;
                        case TypeCode.Empty:
                            param.DbType = DbType.Object;
                            break;
                        case TypeCode.Int16:
                            param.DbType = DbType.Int16;
                            break;
                        case TypeCode.Int32:
                            param.DbType = DbType.Int32;
                            break;
                        case TypeCode.Int64:
                            param.DbType = DbType.Int64;
                            break;
                        case TypeCode.Object:
                            if (value is Guid)
                            {
                                param.DbType = DbType.Guid;
                                // Guid.Empty is likewise stored as NULL.
                                if (Guid.Empty.Equals((Guid)value))
                                {
                                    param.Value = DBNull.Value;
                                }
                            }
                            else if (value is byte[])
                            {
                                param.DbType = DbType.Binary;
                                // For an output byte array, the array length sets how many bytes
                                // come back: new byte[16] reserves 16. Input arrays leave the size
                                // to the provider.
                                if (direction == ParameterDirection.Output)
                                {
                                    param.Size = ((byte[])value).Length;
                                }
                            }
                            else if (value is Stream)
                            {
                                param.DbType = DbType.Binary;
                            }
                            else
                                param.DbType = DbType.Object;
                            break;
                        case TypeCode.SByte:
                            param.DbType = DbType.SByte;
                            break;
                        case TypeCode.Single:
                            param.DbType = DbType.Single;
                            break;
                        case TypeCode.String:
                            param.DbType = DbType.String;
                            break;
                        case TypeCode.UInt16:
                            param.DbType = DbType.UInt16;
                            break;
                        case TypeCode.UInt32:
                            param.DbType = DbType.UInt32;
                            break;
                        case TypeCode.UInt64:
                            param.DbType = DbType.UInt64;
                            break;
                        default:
                            param.DbType = DbType.Object;
                            break;
                    }

            // The parameter is returned so callers can read an output value after execution.
            command.Parameters.Add(param);
            return param;
        }

        /// <summary>
        /// Executes the non query.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="trans">The transaction.</param>
        /// <param name="commandText">The command text.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        public static int ExecuteNonQuery(this DbConnection connection, DbTransaction trans, String commandText, Dictionary<String, object> parameters)
        {
            // The connection must already be open. trans may be null; when given, it must belong
            // to this connection.
            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = commandText;
                command.AddParameters(parameters);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Executes the single value.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="trans">The transaction.</param>
        /// <param name="commandText">The command text.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        public static Object ExecuteScalar(this DbConnection connection, DbTransaction trans, String commandText, Dictionary<String, object> parameters)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = commandText;
                command.AddParameters(parameters);
                // Returns the first column of the first row: null when there are no rows, DBNull
                // when the value is NULL.
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Executes the reader.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="commandText">The command text.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        public static DbDataReader ExecuteReader(this DbCommand command, string commandText, Dictionary<String, object> parameters)
        {
            // Parameters are appended, not replaced. Calling this twice on one command with the
            // same dictionary adds each name twice.
            command.AddParameters(parameters);
            command.CommandText = commandText;
            return command.ExecuteReader();
        }

        /// <summary>
        /// Executes the reader.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="commandBehavior">The command behavior.</param>
        /// <param name="commandText">The command text.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        public static DbDataReader ExecuteReader(this DbCommand command, CommandBehavior commandBehavior, string commandText, Dictionary<String, object> parameters)
        {
            command.AddParameters(parameters);
            command.CommandText = commandText;
            return command.ExecuteReader(commandBehavior);
        }

        /// <summary>
        /// Gets the recordset.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns></returns>
        public static DataTable ToDataTable(this DbDataReader reader)
        {
            var table = new DataTable();
            // Reads every remaining row of the current result set into a new table.
            table.Load(reader);
            return table;
        }

        /// <summary>
        /// Executes the recordset.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="trans">The transaction.</param>
        /// <param name="commandText">The command text.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        public static DataTable ExecuteDataTable(this DbConnection connection, DbTransaction trans, String commandText, Dictionary<String, object> parameters)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                // The reader is disposed before its command; the table holds all rows by then.
                using (var reader = command.ExecuteReader(commandText, parameters))
                {
                    return reader.ToDataTable();
                }
            }
        }

        /// <summary>
        /// Executes the reader.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="trans">The transaction.</param>
        /// <param name="commandText">The command text.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        public static DbDataReader ExecuteDataReader(this DbConnection connection, DbTransaction trans, String commandText, Dictionary<String, object> parameters)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;

                return command.ExecuteReader(commandText, parameters);
            }
        }

        /// <summary>
        /// Executes the reader.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="trans">The transaction.</param>
        /// <param name="commandBehavior">The command behavior.</param>
        /// <param name="commandText">The command text.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        public static DbDataReader ExecuteDataReader(this DbConnection connection, DbTransaction trans, CommandBehavior commandBehavior, String commandText, Dictionary<String, object> parameters)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                return command.ExecuteReader(commandBehavior, commandText, parameters);
            }
        }

        /// <summary>
        /// Gets the Version of the database.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="trans">The trans.</param>
        /// <returns></returns>
        public static String GetVersion(this DbConnection connection, DbTransaction trans)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                // @@version is SQL Server syntax. The column is aliased so it can be read by name.
                command.CommandText = "SELECT @@version as Version";

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return (String)reader["Version"];
                    }
                    else
                    {
                        // When no row comes back, the result is an empty string rather than null.
                        return "";
                    }
                }
            }
        }

        /// <summary>
        /// Returns if the current connection is for a 2000 version of SQL.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="trans">The trans.</param>
        /// <returns>
        /// 	<c>true</c> if the connection is to SQL 2000 
        /// </returns>
        public static bool IsSQL2000(this DbConnection connection, DbTransaction trans)
        {
            // Replace makes one pass, so two spaces become one and three become two. "SQL Server
            // 2000" still matches below.
            string version = connection.GetVersion(trans).Replace("  ", " ");

            if (version.Contains("SQL Server 2000"))
            {
                return true;
            }

            return false;
        }

        #endregion //CommandMethods

    }

    public class DatabaseSpaceUsed
    {
        public DatabaseSpaceUsed()
        { 
        }
    }
}
