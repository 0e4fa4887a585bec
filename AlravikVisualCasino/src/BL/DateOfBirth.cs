using System;
using System.Collections.Generic;


using Renronia;
using Renronia.Data;
using System.Data.Common;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// The DateOfBirth class is used to save Alternative Date Of Births in the databases
    /// and retrieve them from the database.
    /// </summary>
    public class DateOfBirth : DbObject, IDateValue
    {
        //////////////////////////////////////////////////
        //Database infrastructure
        //////////////////////////////////////////////////
        #region DB Infrastructure
        private Guid personGuid;
        private DateTime birthDate;
        private string notes;
        private int rank;



        #region DB properties

        /// <summary>
        /// Used to group dates under one person; FetchDatesOfBirthByGuid selects on this column.
        /// </summary>
        public Guid PersonGuid
        {
            get { return personGuid; }
            set { personGuid = value; }
        }

        public DateTime BirthDate
        {
            get { return birthDate; }
            set { birthDate = value; }
        }

        //To implement IDateValue
        public DateTime Value
        {
            get { return birthDate; }
            set { birthDate = value; }
        }

        public string Notes
        {
            get { return notes; }
            set { notes = value; }
        }

        public int Rank
        {
            get { return rank; }
            set { rank = value; }
        }

        #endregion



        public DateOfBirth()
        {
            IsModified = true;
            InDatabase = false;

            // These must match the DatesOfBirth table and its DateOfBirthGuid key used in the
            // Fetch query below.
            tableName = "DatesOfBirth";
            recordIDFieldName = "DateOfBirthGuid";
        }

        /// <summary>
        /// Repeats the setup of the default constructor; any change to that setup must be made in
        /// both.
        /// </summary>
        public DateOfBirth(DateTime dob)
        {
            IsModified = true;
            InDatabase = false;

            tableName = "DatesOfBirth";
            recordIDFieldName = "DateOfBirthGuid";

            BirthDate = dob;
        }


        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            // Base columns are read first; the column names must match those written in
            // AddFieldValues.
            base.SetPropertiesWithReader(reader);

            personGuid = SQLUtils.ReadGuid(reader, "PersonGuid");

            birthDate = SQLUtils.ReadDateTime(reader, "BirthDate");
            notes = SQLUtils.ReadString(reader, "Notes");

            rank = SQLUtils.ReadInt(reader, "Rank");
        }

        public override void Clear()
        {
            base.Clear();
            PersonGuid = Guid.Empty;
            // Unlike Alias.Clear, this resets the date to the current clock time rather than
            // DateTime.MinValue, so a cleared record never has the "no date" value.
            BirthDate = DateTime.Now;
            Notes = "";
            rank = 0;
        }

        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);

            values.AddFieldValue("PersonGuid", personGuid);

            values.AddFieldValue("BirthDate", birthDate);
            values.AddFieldValue("Notes", notes);
            values.AddFieldValue("Rank", rank);
        }

        public static string GetPropertiesSelectFrom()
        {
            return "SELECT * FROM DatesOfBirth";
        }

        /// <summary>
        /// Fetches the DateOfBirth information
        /// </summary>
        /// <param name="connection">The connection to the database</param>
        /// <param name="fetchGuid">The identifier of the DateOfBirth being retrieved</param>
        /// <returns>True if a DateOfBirth was found, False if not</returns>
        public bool Fetch(DbConnection connection, Guid fetchGuid)
        {
            string sqlCommand = GetPropertiesSelectFrom() +
                "\r\nWHERE DatesOfBirth.DateOfBirthGuid = " + Toolkit.GuidToQuotedStr(fetchGuid);

            return Fetch(connection, sqlCommand);
        }




        public static List<DateOfBirth> FetchDatesOfBirthByGuid(DbConnection connection, Guid personGuid)
        {
            return FetchDatesOfBirthByGuid(connection, null, personGuid);
        }
        public static List<DateOfBirth> FetchDatesOfBirthByGuid(DbConnection connection, DbTransaction trans, Guid personGuid)
        {
            List<DateOfBirth> list = new List<DateOfBirth>();
            // Rows come back in Rank order; SQL leaves the order of equal ranks undefined.
            string sqlCommand =
                GetPropertiesSelectFrom() +
                "\r\nWHERE DatesOfBirth.PersonGuid = " + Toolkit.GuidToQuotedStr(personGuid) + "\r\n" +
                    "ORDER BY DatesOfBirth.Rank\r\n";

            // The reader is disposed even on failure; no matching rows gives an empty list, never
            // null.
            using (DbDataReader reader = ADOHelper.ExecuteReader(connection, trans, sqlCommand))
            {
                while (reader.Read())
                {
                    DateOfBirth thisDOB = new DateOfBirth();
                    thisDOB.SetPropertiesWithReader(reader);
                    list.Add(thisDOB);
                }
            }
            return list;
        }
        #endregion



    }



    /// <summary>
    /// Implements IComparer interface to order the dates of birth based on their birthDate.
    /// </summary>
    public class DateOfBirthComparer : IComparer<DateOfBirth>
    {
        #region IComparer Members

        /// <summary>
        /// Compares 2 dates of birth based on their date.
        /// </summary>
        /// <param name="dob1">The first dates of birth to compare</param>
        /// <param name="dob2">The second dates of birth to compare</param>
        /// <returns>The result of the comparison, with a negative number indicating that the first date of birth is before the second date of birth,
        /// zero when they are the same and a possitive number when the first date of birth is after the second.</returns>
        public int Compare(DateOfBirth dob1, DateOfBirth dob2)
        {
            // Nulls sort before any date of birth.
            if (dob1 == null && dob2 == null)
            {
                return 0;
            }

            if (dob1 == null)
            {
                return -1;
            }

            if (dob2 == null)
            {
                return 1;
            }


            // Only BirthDate is compared, so two records with the same date but different notes,
            // rank or person compare equal.
            return dob1.BirthDate.CompareTo(dob2.BirthDate);
        }



        #endregion
    }
}
