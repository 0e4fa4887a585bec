/*
 * Maps one row of the Aliases table, an alternative name for a person, to an object that the
 * DbObject base class can load, clear and save. Loading goes through SetPropertiesWithReader,
 * which reads its columns after the base class has read its own. Saving goes through
 * AddFieldValues, which lists the same columns, and through SaveChildren, which stores tags built
 * from the three name parts once the base class has saved its children. Fetch loads one alias by
 * its record Guid, and FetchAliasesByGuid returns all of a person's aliases ordered by Rank.
 * AliasComparer orders aliases by first, last and middle name, then date of birth, with nulls
 * first.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

using Renronia;
using Renronia.Data;
using GalnoBex;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// The Alias class is used to save aliases in the databases
    /// and retrieve them from the database.
    /// </summary>
    public class Alias : DbObject, IName, IDateValue, GalnoBex.Data.ITagable, GalnoBex.Data.ISelectQuery
    {
        //////////////////////////////////////////////////
        //Database infrastructure
        //////////////////////////////////////////////////
        #region DB Infrastructure
        private Guid personGuid;
        private string firstName;
        private string middleName;
        private string lastName;
        private string notes;
        private DateTime dob;
        private int rank;



        #region DB properties

        public Guid PersonGuid
        {
            get { return personGuid; }
            set { personGuid = value; }
        }

        public string FirstName
        {
            get { return firstName; }
            set { firstName = value; }
        }
        /// <summary>
        /// First, Middle and Last share the fields behind FirstName, MiddleName and LastName, so
        /// setting either name of a pair changes both; IsEmpty reads the short names through IName.
        /// </summary>
        public string First
        {
            get { return firstName; }
            set { firstName = value; }
        }

        public string MiddleName
        {
            get { return middleName; }
            set { middleName = value; }
        }
        public string Middle
        {
            get { return middleName; }
            set { middleName = value; }
        }

        public string LastName
        {
            get { return lastName; }
            set { lastName = value; }
        }
        public string Last
        {
            get { return lastName; }
            set { lastName = value; }
        }

        public string Notes
        {
            get { return notes; }
            set { notes = value; }
        }

        public DateTime DOB
        {
            get { return dob; }
            set { dob = value; }
        }

        public int Rank
        {
            get { return rank; }
            set { rank = value; }
        }


        //To implement IDateValue
        public DateTime Value
        {
            // Value reads and writes the same dob field as DOB, so IsEmpty sees the alias's date
            // of birth through IDateValue.
            get { return dob; }
            set { dob = value; }
        }


        #endregion



        /// <summary>
        /// A new alias starts marked as modified and not yet in the database; tableName and
        /// recordIDFieldName name the table and key column that the base class works with.
        /// </summary>
        public Alias()
        {
            IsModified = true;
            InDatabase = false;

            tableName = "Aliases";
            recordIDFieldName = "AliasGuid";
        }


        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            // The base class reads its own columns first; the column names here must match those
            // written in AddFieldValues so a saved alias reads back unchanged.
            base.SetPropertiesWithReader(reader);

            personGuid = SQLUtils.ReadGuid(reader, "PersonGuid");

            firstName = SQLUtils.ReadString(reader, "FirstName");
            middleName = SQLUtils.ReadString(reader, "MiddleName");
            lastName = SQLUtils.ReadString(reader, "LastName");
            notes = SQLUtils.ReadString(reader, "Notes");

            dob = SQLUtils.ReadDateTime(reader, "DOB");

            rank = SQLUtils.ReadInt(reader, "Rank");
        }

        public override void Clear()
        {
            base.Clear();
            PersonGuid = Guid.Empty;
            FirstName = "";
            MiddleName = "";
            LastName = "";
            Notes = "";
            // DateTime.MinValue marks "no date of birth"; IsEmpty treats a date at or below it as
            // empty, so a cleared alias with blank names counts as empty.
            DOB = DateTime.MinValue;
            Rank = 0;
        }

        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);

            values.AddFieldValue("PersonGuid", personGuid);
            values.AddFieldValue("FirstName", firstName);
            values.AddFieldValue("MiddleName", middleName);
            values.AddFieldValue("LastName", lastName);
            values.AddFieldValue("Notes", notes);
            values.AddFieldValue("DOB", dob);
            // Rank is the column FetchAliasesByGuid orders by; the property and the field hold the
            // same value.
            values.AddFieldValue("Rank", Rank);
        }

        public static string GetPropertiesSelectFrom()
        {
            return "SELECT * FROM Aliases";
        }

        /// <summary>
        /// Fetches the Alias information
        /// </summary>
        /// <param name="connection">The connection to the database</param>
        /// <param name="fetchGuid">The identifier of the Alias being retrieved</param>
        /// <returns>True if an Alias was found, False if not</returns>
        public bool Fetch(DbConnection connection, Guid fetchGuid)
        {
            // The Guid is quoted into the SQL text by Toolkit.GuidToQuotedStr, and the inherited
            // Fetch overload runs the query and fills this object from the row it finds.
            string sqlCommand = GetPropertiesSelectFrom() +
                "\r\nWHERE Aliases.AliasGuid = " + Toolkit.GuidToQuotedStr(fetchGuid);

            return Fetch(connection, sqlCommand);
        }




        public static List<Alias> FetchAliasesByGuid(DbConnection connection, Guid personGuid)
        {
            // Delegates to the overload below with no transaction.
            return FetchAliasesByGuid(connection, null, personGuid);
        }

        public static List<Alias> FetchAliasesByGuid(DbConnection connection, DbTransaction trans, Guid personGuid)
        {
            List<Alias> list = new List<Alias>();
            string sqlCommand =
                GetPropertiesSelectFrom() +
                "\r\nWHERE Aliases.PersonGuid = " + Toolkit.GuidToQuotedStr(personGuid) + "\r\n" +
                    "ORDER BY Aliases.Rank\r\n";

            // Each row becomes a new Alias filled by SetPropertiesWithReader, and the using block
            // disposes the reader even if reading throws; no matching rows gives an empty list
            // rather than null.
            using (DbDataReader reader = ADOHelper.ExecuteReader(connection, trans, sqlCommand))
            {
                while (reader.Read())
                {
                    Alias thisAlias = new Alias();
                    thisAlias.SetPropertiesWithReader(reader);
                    list.Add(thisAlias);
                }
            }
            return list;
        }

        protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            base.SaveChildren(con, tx, commitChanges);
            // The tags from GetTags are saved against this alias's RecordID, with the person
            // entity name, an empty description and an empty date list.
            TagSaver.SaveTags(GetTags(), con, tx, DisplayDescription, Entity, GetDateTimes(), RecordID);
        }
        #endregion



        public string Entity
        {
            // Aliases use Person's entity name rather than one of their own.
            get { return Person.GetEntity(); }
        }

        public string DisplayDescription
        {
            get { return ""; }
        }

        public List<ITag> GetTags()
        {
            List<ITag> tags = new List<ITag>();
            // One tag is appended per name part, and each carries both the alias RecordID and the
            // owning PersonGuid.
            TagHelper.AppendTag(tags, Entity, FirstName, RecordID, this.PersonGuid);
            TagHelper.AppendTag(tags, Entity, MiddleName, RecordID, this.PersonGuid);
            TagHelper.AppendTag(tags, Entity, LastName, RecordID, this.PersonGuid);
            return tags;
        }

        public List<DateTime> GetDateTimes()
        {
            return new List<DateTime>();
        }



        public string SelectQuery
        {
            get { return GetPropertiesSelectFrom(); }
        }


        /// <summary>
        /// An IName is empty only when all three name parts are null or empty and, if it also
        /// implements IDateValue, its date is at or below DateTime.MinValue. For example, blank
        /// names with a DOB later than MinValue are not empty, while blank names with no IDateValue
        /// at all are empty.
        /// </summary>
        internal static bool IsEmpty(IName alias)
        {
            bool isEmpty = false;
            if (string.IsNullOrEmpty(alias.First) && string.IsNullOrEmpty(alias.Middle) && string.IsNullOrEmpty(alias.Last))
            {
                if (alias is IDateValue)
                {
                    IDateValue iDate = alias as IDateValue;
                    if (iDate.Value <= DateTime.MinValue)
                    {
                        isEmpty = true;
                    }
                }
                else
                {
                    isEmpty = true;
                }
            }
            return isEmpty;
        }
    }



    /// <summary>
    /// Implements IComparer interface to order the aliases based on their First, Last and Middle name, then date of birth.
    /// </summary>
    public class AliasComparer : IComparer<Alias>
    {
        #region IComparer Members

        /// <summary>
        /// Compares 2 aliases based on their First, Last and Middle name, then date of birth.
        /// </summary>
        /// <param name="alias1">The first alias to compare</param>
        /// <param name="alias2">The second alias to compare</param>
        /// <returns>The result of the comparison, with a negative number indicating that the first alias is before the second alias,
        /// zero when they are the same and a possitive number when the first alias is after the second.</returns>
        public int Compare(Alias alias1, Alias alias2)
        {
            // Null sorts before any alias, and two nulls compare equal.
            if (alias1 == null && alias2 == null)
            {
                return 0;
            }

            if (alias1 == null)
            {
                return -1;
            }

            if (alias2 == null)
            {
                return 1;
            }

            // String.Compare(string, string) compares using the current culture and treats null as
            // less than any string; last name is compared before middle name.
            int result = String.Compare(alias1.FirstName, alias2.FirstName);
            if (result == 0)
            {
                result = String.Compare(alias1.LastName, alias2.LastName);
            }
            if (result == 0)
            {
                result = String.Compare(alias1.MiddleName, alias2.MiddleName);
            }

            if (result == 0)
            {
                // When all three names tie, DOB decides; a full tie returns 0.
                result = DateTime.Compare(alias1.DOB, alias2.DOB);
            }

            return result;
        }

        #endregion
    }
}
