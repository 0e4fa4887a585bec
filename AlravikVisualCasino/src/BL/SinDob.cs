/*
 * Maps ranked dates of birth tied to a SIN alert onto the SinDobs table, following the same
 * DbObject pattern as SinDestination. The constructor names the table, AddFieldValues supplies the
 * columns for writing, and SetPropertiesWithReader fills an instance from a row. GetList loads an
 * alert's dates in Rank order, and ToSinDob wraps any IDateValue, such as a Name, as a new unsaved
 * row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Data.Common;
using Renronia.Data;
using GalnoBex.Data;


namespace Alravik.VisualCasino.BL
{
    public class SinDob : DbObject, IDateValue
    {
        public DateTime Value
        {
            get { return this.value; }
            set { this.value = value; }
        }

        public int Rank
        {
            get { return this.rank; }
            set { this.rank = value; }
        }

        public Guid SinAlertGuid
        {
            get { return sinAlertGuid; }
            set { sinAlertGuid = value; }
        }

        private DateTime value;
        private int rank;
        Guid sinAlertGuid = Guid.Empty;


        /// <summary>
        /// New instances count as modified and not yet in the database, with table SinDobs and key
        /// column SinDobGuid.
        /// </summary>
        public SinDob()
        {
            base.IsModified = true;
            base.InDatabase = false;

            tableName = "SinDobs";
            recordIDFieldName = "SinDobGuid";
        }


        /// <summary>
        /// Value is stored in the Dob column, so the property and column names differ here and in
        /// SetPropertiesWithReader.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            values.AddFieldValue("SinAlertGuid", SinAlertGuid);
            values.AddFieldValue("Dob", Value);
            values.AddFieldValue("Rank", Rank);
        }

        public static string GetPropertiesSelectFrom()
        {
            return @"SELECT * FROM SinDobs";
        }

        public override void SetPropertiesWithReader(System.Data.Common.DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            this.SinAlertGuid = SQLUtils.ReadGuid(reader, "SinAlertGuid");
            this.Value = SQLUtils.ReadDateTime(reader, "Dob");
            this.Rank = SQLUtils.ReadInt(reader, "Rank");
        }

        /// <summary>
        /// Dates come back in ascending Rank order, and an alert with none gives an empty list.
        /// </summary>
        public static List<IDateValue> GetList(DbConnection connection, DbTransaction tx, Guid sinAlertGuid)
        {
            List<IDateValue> list = new List<IDateValue>();
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = SinDob.GetPropertiesSelectFrom() + "\r\n" +
                    @"WHERE SinDobs.SinAlertGuid = " + SQLUtils.ToQuotedString(sinAlertGuid) + @"
ORDER BY SinDobs.Rank";
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        SinDob sinDob = new SinDob();
                        sinDob.SetPropertiesWithReader(reader);
                        list.Add(sinDob);
                    }
                    reader.Close();
                }
            }
            return list;
        }

        /// <summary>
        /// Copies only the date. Rank stays 0 and SinAlertGuid stays Guid.Empty, so the caller has
        /// to set both.
        /// </summary>
        public static SinDob ToSinDob(IDateValue date)
        {
            SinDob sinDob = new SinDob();
            sinDob.Value = date.Value;
            return sinDob;
        }
    }
}
