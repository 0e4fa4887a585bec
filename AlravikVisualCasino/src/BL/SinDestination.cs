/*
 * Maps a destination attached to a SIN alert onto the SinDestinations table and reads destination
 * lists from the database. Rows are loaded by running GetPropertiesSelectFrom plus a filter and
 * passing each reader row to SetPropertiesWithReader, while AddFieldValues supplies the columns
 * for writing. GetPhoneList and GetDestination query the Sin table directly and return plain
 * Destination objects, and one list is built in memory without any query.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Data.Common;
using Renronia.Data;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL
{
    public class SinDestination : DbObject, IDestination
    {
        public string DestinationId
        {
            get { return destinationId; }
            set { destinationId = value; }
        }

        public string DestinationName
        {
            get { return destinationName; }
            set { destinationName = value; }
        }

        public Guid SinAlertGuid
        {
            get { return sinAlertGuid; }
            set { sinAlertGuid = value; }
        }

        string destinationId = "";
        string destinationName = "";
        Guid sinAlertGuid = Guid.Empty;


        /// <summary>
        /// A new instance counts as modified and not yet stored. The table and record-ID column
        /// names set here are fields inherited from DbObject.
        /// </summary>
        public SinDestination()
        {
            base.IsModified = true;
            base.InDatabase = false;

            tableName = "SinDestinations";
            recordIDFieldName = "SinDestinationGuid";
        }


        /// <summary>
        /// Adds the alert link and both destination fields after the base class's own values.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            values.AddFieldValue("SinAlertGuid", SinAlertGuid);
            values.AddFieldValue("DestinationId", DestinationId);
            values.AddFieldValue("DestinationName", DestinationName);
        }

        /// <summary>
        /// When the stored DestinationName is NULL or empty, the name comes from the SIN row whose
        /// Code, cast to text, equals DestinationId. If no SIN row matches, the LEFT JOIN still
        /// keeps the destination. For example, DestinationId "12" with a blank name takes Casino
        /// from the SIN row with Code 12.
        /// </summary>
        public static string GetPropertiesSelectFrom()
        {
            return
                @"SELECT SinDestinations.SinDestinationGUID,
SinDestinations.SinAlertGUID,
SinDestinations.DestinationId,
ISNULL(NULLIF(SinDestinations.DestinationName, ''), SIN.Casino) AS DestinationName
FROM SinDestinations
LEFT JOIN SIN
ON CAST(SIN.Code AS varchar(50)) = SinDestinations.DestinationId";
        }

        /// <summary>
        /// DestinationName here is the computed column aliased in GetPropertiesSelectFrom, so it
        /// already holds the fallback name.
        /// </summary>
        public override void SetPropertiesWithReader(System.Data.Common.DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            this.SinAlertGuid = SQLUtils.ReadGuid(reader, "SinAlertGuid");
            this.DestinationId = SQLUtils.ReadString(reader, "DestinationId");
            this.DestinationName = SQLUtils.ReadString(reader, "DestinationName");
        }

        /// <summary>
        /// Returns one alert's destinations, ordered by name and then ID, as SinDestination objects
        /// filled through SetPropertiesWithReader. An alert with no rows gives an empty list.
        /// </summary>
        public static List<IDestination> GetList(DbConnection connection, DbTransaction tx, Guid sinAlertGuid)
        {
            List<IDestination> list = new List<IDestination>();
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = SinDestination.GetPropertiesSelectFrom() + "\r\n" +
                    @"WHERE SinDestinations.SinAlertGuid = " + SQLUtils.ToQuotedString(sinAlertGuid) + @"
ORDER BY SinDestinations.DestinationName, SinDestinations.DestinationId";
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        SinDestination destination = new SinDestination();
                        destination.SetPropertiesWithReader(reader);
                        list.Add(destination);
                    }
                    reader.Close();
                }
            }
            return list;
        }

        /// <summary>
        /// Lists only Sin rows whose Act is non-zero, ordered by Casino, and turns the integer Code
        /// into the string DestinationId.
        /// </summary>
        public static List<IDestination> GetPhoneList(DbConnection connection, DbTransaction tx)
        {
            List<IDestination> list = new List<IDestination>();
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"SELECT Casino, Code
FROM Sin
WHERE Act <> 0
ORDER BY Casino";
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Destination destination = new Destination();
                        destination.DestinationId = SQLUtils.ReadInt(reader, "Code").ToString();
                        destination.DestinationName = SQLUtils.ReadString(reader, "Casino");
                        list.Add(destination);
                    }
                    reader.Close();
                }
            }
            return list;
        }


        /// <summary>
        /// code must parse as an int, or int.Parse throws before any query runs. Unlike
        /// GetPhoneList, rows are not filtered on Act; Act instead leads the sort order.
        /// </summary>
        public static List<IDestination> GetDestination(DbConnection connection, DbTransaction tx, string code)
        {
            List<IDestination> list = new List<IDestination>();
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                var query = @"SELECT Casino, Code
FROM Sin
WHERE Code = @Code
ORDER BY Act, Casino";
                var parameters = new Dictionary<string, object>();
                parameters.Add("Code", int.Parse(code));
                using (DbDataReader reader = ConnectionUtils.ExecuteReader(command, query, parameters))
                {
                    while (reader.Read())
                    {
                        Destination destination = new Destination();
                        destination.DestinationId = SQLUtils.ReadInt(reader, "Code").ToString();
                        destination.DestinationName = SQLUtils.ReadString(reader, "Casino");
                        list.Add(destination);
                    }
                    reader.Close();
                }
            }
            return list;
        }


        /// <summary>
        /// Builds two destinations in memory with fixed IDs and the same name, and uses no
        /// connection.
        /// </summary>
        public static List<IDestination> GetAlravikList()
        {
            List<IDestination> list = new List<IDestination>();
            var destination = new Destination();
            destination.DestinationId = "35";
            destination.DestinationName = "Alravik Systems LV";
            list.Add(destination);

            destination = new Destination();
            destination.DestinationId = "36";
            destination.DestinationName = "Alravik Systems LV";
            list.Add(destination);

            return list;
        }
    }
}
