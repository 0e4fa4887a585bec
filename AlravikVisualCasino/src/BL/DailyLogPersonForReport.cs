/*
 * Loads daily logs for reports with one object per attached person, so a log with three persons
 * becomes three objects and a log with none becomes one. The select text joins each log to its
 * type, creator, incident, extension, sub type and locations, then left joins the person links.
 * GetList runs that text with WHERE and ORDER BY text supplied by the caller.
 * SetPropertiesWithReader fills both the inherited log fields and the contained DailyLogPerson.
 */
using System;
using System.Collections.Generic;

using System.Data.Common;

using Renronia;
using Renronia.Data;
namespace Alravik.VisualCasino.BL
{    
    public class DailyLogPersonForReport : DailyLog
    {
        #region "Field"        
        /// <summary>
        /// Created in the constructor and never replaced, so Person is non-null on every instance.
        /// </summary>
        private DailyLogPerson person = null;
        #endregion

        #region "Public Properties"

        public DailyLogPerson Person { get { return person; } }

        public DailyLogPersonForReport()
        {            
            person = new DailyLogPerson();
        }

        #endregion

        #region "Retriving From Database Methods"

        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            // The base reads the daily log columns; the person columns below come from the Persons
            // join.
            base.SetPropertiesWithReader(reader);

            person.PersonGUID = SQLUtils.ReadGuid(reader, "PersonGUID");

            
            person.PersonId = SQLUtils.ReadInt(reader, "PersonID");

            person.PersonFirstName = SQLUtils.ReadString(reader, "PersonFirstName");
            person.PersonLastName = SQLUtils.ReadString(reader, "PersonLastName");
            person.PersonMiddleName = SQLUtils.ReadString(reader, "PersonMiddleName");

            
            // An empty PersonType means the left join found no person for this log row.
            if (SQLUtils.ReadString(reader, "PersonType") != "")
            {
                person.PersonType = PersonEnums.GetPersonType( SQLUtils.ReadString(reader, "PersonType"));
                
                // With PersonId 7, last name "Lee", first name "Ann" and an empty middle name,
                // this gives "(7) Lee, Ann " with a trailing space.
                this.PersonsInvolvedSummary =
                    "(" + person.PersonId.ToString() + ") "
                    + person.PersonLastName + @", "
                    + person.PersonFirstName + @" "
                    + person.PersonMiddleName;
            }
            else
            {
                // Marks log rows that have no attached person.
                PersonsInvolvedSummary = "None";
            }
        }

        /// <summary>
        /// Contains the properties that must be included in select statement with properties and any joins.
        /// </summary>
        public static string GetPropertiesSelectFrom(int? maxResults)
        {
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
                s = "SELECT TOP " + maxResults.Value.ToString();
            }
            else
            {
                s = "SELECT";
            }

            // Most person columns are aliased with a Person prefix so they don't clash with
            // DailyLogs.* columns. These aliases are the names SetPropertiesWithReader reads.
            s +=
     @" DailyLogs.*
,DailyLogTypes.DailyLogTypeName 
,Users.UserName as UserName
,Users.FullName AS UserFullName
,Users.AssociateNumber AS UserAssociateNumber
,Incidents.IncidentNumber
,DailyLogsExt.DailyLogGuid as DailyLogExtGUID
,DailyLogSubTypes.DailyLogSubTypeGuid
,DailyLogSubTypes.DailyLogSubTypeName
,GeneralLocations.GeneralLocationGuid
,GeneralLocations.GeneralLocationName
,SpecificLocations.SpecificLocationGuid
,SpecificLocations.SpecificLocationName
,DailyLogsExt.Source
,DailyLogsExt.HighPriority
,DailyLogsExt.ProceduralViolation
,DailyLogsExt.Continuous
,DailyLogsExt.CreationDate
,DailyLogsExt.CameraSummaryCache
,DailyLogsExt.MonitorSummaryCache
,DailyLogsExt.DailyLogStatus
,DailyLogsExt.IsExecutiveSummary
, Persons.PersonGUID, Persons.LastName AS PersonLastName, Persons.FirstName AS PersonFirstName
, Persons.MiddleName AS PersonMiddleName, Persons.PersonType AS PersonType, Persons.PersonID";

            return s;            
        }


        /// <summary>
        /// Select From String List
        /// </summary>
        public static string GetPropertiesFrom()
        {
            // Types and Users are inner joined, so a log whose type or creator row is missing is
            // left out. The nested join counts a DailyLogPersons link only when its Persons row
            // exists; otherwise the log still appears, with empty person columns.
            return
@"FROM DailyLogs
  INNER JOIN DailyLogTypes
  ON DailyLogTypes.DailyLogTypeGUID = DailyLogs.DailyLogTypeGUID
  INNER JOIN Users
  ON Users.UserGUID = DailyLogs.CreatedByUserGUID
LEFT JOIN Incidents
ON Incidents.IncidentGuid = DailyLogs.IncidentGuid
LEFT JOIN DailyLogsExt
    LEFT JOIN DailyLogSubTypes
    ON DailyLogSubTypes.DailyLogSubTypeGUID = DailyLogsExt.DailyLogSubTypeGUID
    LEFT JOIN GeneralLocations
    ON GeneralLocations.GeneralLocationGUID = DailyLogsExt.GeneralLocationGUID
    LEFT JOIN SpecificLocations
    ON SpecificLocations.SpecificLocationGUID = DailyLogsExt.SpecificLocationGUID    
ON DailyLogsExt.DailyLogGUID = DailyLogs.DailyLogGUID
LEFT JOIN DailyLogPersons
    INNER JOIN Persons
    ON PErsons.PersonGUID = DailyLogPersons.PersonGUID
ON DailyLogPersons.DailyLogGUID = DailyLogs.DailyLogGUID
";
        }


        /// <summary>
        /// where and orderBy are pasted into the SQL as given, not as parameters. Each must carry
        /// its own WHERE or ORDER BY keyword, or be empty.
        /// </summary>
        public static List<DailyLogPersonForReport> GetList(DbConnection connection, DbTransaction trans
            , string where, string orderBy)
        {
            List<DailyLogPersonForReport> list = new List<DailyLogPersonForReport>();

            using(DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                // Passing null for maxResults returns every matching row.
                command.CommandText = GetPropertiesSelectFrom(null) + "\r\n" + where + "\r\n" + orderBy;
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        DailyLogPersonForReport obj = new DailyLogPersonForReport();
                        obj.SetPropertiesWithReader(reader);
                        list.Add(obj);
                    }
                }
            }

            return list;
        }


        #endregion
    }
}
