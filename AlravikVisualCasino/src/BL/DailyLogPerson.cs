/*
 * Maps one person attached to a daily log. It holds the link keys and comments that are saved,
 * plus a copy of the person's ID, type, names and birth-date summary that is only read. Rows come
 * either from the FetchDailyLogPersons stored procedure or from the select text built by the
 * static SQL helpers, which read SearchDailyLogPersons under the DailyLogPersons alias, and
 * SetPropertiesWithReader turns each row into an object. SetMetadataWithPerson fills the copied
 * person fields from a loaded Person. GetRandomPersons builds unsaved entries from random active
 * persons.
 */
using System;
using System.Collections.Generic;
using Alravik;
using System.Data;
using System.Data.Common;
using Renronia;
using Renronia.Data;

namespace Alravik.VisualCasino.BL
{    
    public class DailyLogPerson : DbObject
    {
        #region "Field"
        //SQL DailyLogPersons Field Name        
        public const int FLEN_Comments = 2048;

        /// <summary>
        /// new Guid() equals Guid.Empty, so a fresh instance links to no log or person until the
        /// value is set or read.
        /// </summary>
        private Guid dailyLogGUID = new Guid();
        private Guid personGUID = new Guid();
        private string comments;

        /// <summary>
        /// The fields from here down mirror the person's columns. AddFieldValues never writes them,
        /// so only SetPropertiesWithReader or SetMetadataWithPerson fill them.
        /// </summary>
        private int personId;
        private PersonType personType;
        private string personFirstName;
        private string personMiddleName;
        private string personLastName;
        private string personDateOfBirthSummary;
        #endregion

        #region "Public Properties"
        /// <summary>
        /// Tells the base class which table and key column this record maps to; the key value
        /// itself lives in base.RecordID.
        /// </summary>
        public DailyLogPerson()
        {
            base.TableName = "DailyLogPersons";
            base.RecordIDFieldName = "DailyLogPersonGUID";
        }    

        public Guid DailyLogPersonGUID
        {
            get { return base.RecordID; }
            set { base.RecordID = value; }
        }


        public Guid DailyLogGUID
        {
            get { return dailyLogGUID; }
            set { dailyLogGUID = value; }
        }


        public Guid PersonGUID
        {
            get { return personGUID; }
            set { personGUID = value; }
        }


        public string Comments
        {
            get { return comments; }
            set { comments = value; }
        }

        public int PersonId
        {
            get { return personId; }
            set { personId = value; }
        }

        public PersonType PersonType
        {
            get { return personType; }
            set { personType = value; }
        }

        /// <summary>
        /// Recomputed from PersonType on every read, so it follows any change to PersonType.
        /// </summary>
        public string PersonTypeString { get { return PersonEnums.PersonTypeToName(this.PersonType); } }

        public string PersonFirstName
        {
            get { return personFirstName; }
            set { personFirstName = value; }
        }


        public string PersonMiddleName
        {
            get { return personMiddleName; }
            set { personMiddleName = value; }
        }

        public string PersonLastName
        {
            get { return personLastName; }
            set { personLastName = value; }
        }
        

        public string PersonDateOfBirthSummary
        {
            get { return personDateOfBirthSummary; }
            set { personDateOfBirthSummary = value; }
        }


        #endregion

        #region "Retriving From Database Methods"

        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            // The base reads its own columns first, including the record key that
            // DailyLogPersonGUID exposes.
            base.SetPropertiesWithReader(reader);

            DailyLogGUID = SQLUtils.ReadGuid(reader, "DailyLogGUID");
            PersonGUID = SQLUtils.ReadGuid(reader, "PersonGUID");
            Comments = SQLUtils.ReadString(reader, "Comments");
            PersonId = SQLUtils.ReadInt32(reader, "PersonId");
            // The type is stored as text and converted through PersonEnums.GetPersonType.
            PersonType = PersonEnums.GetPersonType(SQLUtils.ReadString(reader, "PersonType"));
            PersonFirstName = SQLUtils.ReadString(reader, "PersonFirstName");
            PersonMiddleName = SQLUtils.ReadString(reader, "PersonMiddleName");
            PersonLastName = SQLUtils.ReadString(reader, "PersonLastName");            
            PersonDateOfBirthSummary = SQLUtils.ReadString(reader, "PersonDateOfBirthSummary");

		}

        /// <summary>
        /// Reset all fields to there default value.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            DailyLogGUID = Guid.Empty;
            PersonGUID = Guid.Empty;
            Comments = "";
            PersonId = 0;
            // A cleared record reports Patron as its type.
            PersonType = Alravik.VisualCasino.BL.PersonType.Patron;
            PersonFirstName = "";
            PersonMiddleName = "";
            PersonLastName = "";
            PersonDateOfBirthSummary = "";
        }


        /// <summary>
        /// Copies the display fields only. PersonGUID is left untouched, so it must be set
        /// separately to link the record to that person.
        /// </summary>
        public void SetMetadataWithPerson(Person person)
        {
            PersonId = person.PersonId;
            PersonType = person.Type;
            PersonFirstName = person.FirstName;
            PersonMiddleName = person.MiddleName;
            PersonLastName = person.LastName;
            PersonDateOfBirthSummary = person.DateOfBirthSummary;
        }


        /// <summary>
        /// Contains the properties that must be included in select statement with properties and any joins.
        /// </summary>
        public static string GetPropertiesSelectFrom(int? maxResults)
        {
            // The newline puts FROM on its own line, and callers can append WHERE and ORDER BY
            // text after it.
            return GetPropertiesSelect(maxResults) + "\n" + GetPropertiesFrom();
        }
        /// <summary>
        /// Select String List of Properties.
        /// </summary>
        public static string GetPropertiesSelect(int? maxResults)
        {
            string s = "";
            if (maxResults != null)
            {
                // With maxResults 25 the text begins "SELECT TOP 25"; null gives a plain SELECT
                // with no row limit.
                s = "SELECT TOP " + maxResults.Value.ToString();
            }
            else
            {
                s = "SELECT";
            }

            s +=
     " DailyLogPersons.*\n";
            return s;            
        }


        /// <summary>
        /// Select From String List
        /// </summary>
        public static string GetPropertiesFrom()
        {
            // The alias lets the column list and any caller WHERE text say DailyLogPersons even
            // though the rows come from SearchDailyLogPersons.
            return
"FROM SearchDailyLogPersons AS DailyLogPersons\n";
        }


        /// <summary>
        /// Returns every row the stored procedure yields for one daily log, in the order it gives
        /// them, or an empty list when it yields none.
        /// </summary>
        public static List<DailyLogPerson> FetchDailyLogPersonList(DbConnection connection, DbTransaction tx, Guid dailyLogGUID)
		{
			List<DailyLogPerson> list = new List<DailyLogPerson>();
			DbCommand command = connection.CreateCommand();
			command.Transaction = tx;
			
			command.CommandType = CommandType.StoredProcedure;
			command.CommandText = "FetchDailyLogPersons";
			SQLUtils.AddParameter(command, "@DailyLogGUID", dailyLogGUID);
			
			try
			{										
				using (DbDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						DailyLogPerson dailyLogPerson = new DailyLogPerson();
                        dailyLogPerson.SetPropertiesWithReader(reader);
						list.Add(dailyLogPerson);
					}
				}
			}
            finally
			{
				// Disposed in finally, so the command is released even when ExecuteReader or a row
				// read throws; the exception still reaches the caller.
				command.Dispose();
			}
			return list;
		}
        #endregion
		#region "Database Crud"
        /// <summary>
        /// This is the order of all the fields needed for a insert statement. 
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            // Only the link keys and comments are saved; the copied person columns are never
            // written from here.
            base.AddFieldValues(values);
            values.AddFieldValue("DailyLogGUID", DailyLogGUID);
            values.AddFieldValue("PersonGUID", PersonGUID);
            values.AddFieldValue("Comments", Comments, FLEN_Comments);            
		}
        #endregion

        #region Random Tools
        /// <summary>
        /// There are funny issues with newID(), if you sort of by it then we never get enough returns.
        /// Since we only use this for random values its no problem.
        /// </summary>
        internal static List<DailyLogPerson> GetRandomPersons(IDbConnectionFactory factory, int personsCount)
        {
            // A zero or negative count skips the database and returns an empty list.
            List<DailyLogPerson> list = new List<DailyLogPerson>();
            if(personsCount > 0)
            {
                DbConnection conn = factory.CreateConnection();
                try
                {
                    // Comparing a fresh newID() with each PersonGUID drops a random share of the
                    // active persons, and ORDER BY newID() shuffles the rest.
                    string where = @"WHERE newID() > Persons.PersonGUID
            AND Persons.IsActive <> 0";

                    foreach (Person person in Person.GetList(conn, null, where, "ORDER BY newID()"))
                    {
                        DailyLogPerson dailyLogPerson = new DailyLogPerson();
                        // Only the GUID and three names are copied; PersonId, PersonType and
                        // DailyLogGUID keep their defaults.
                        dailyLogPerson.personGUID = person.RecordID;
                        dailyLogPerson.PersonFirstName = person.FirstName;
                        dailyLogPerson.PersonLastName = person.LastName;
                        dailyLogPerson.PersonMiddleName = person.MiddleName;
                        list.Add(dailyLogPerson);

                        // The check comes after the add, so the loop stops once the list holds
                        // personsCount + 1 entries. Asking for 3 returns up to 4, or fewer if the
                        // filter leaves fewer rows.
                        if (list.Count > personsCount)
                        {
                            break;
                        }
                    }
                }
                finally
                {
                    // The connection came from the factory, so it goes back to the factory in
                    // finally whether or not the query throws.
                    factory.DisposeConnection(conn);
                }
            }
            return list;
        }
        #endregion
    }    
}
