/*
 * Search criteria that lists the personnel rows of one dispatch. GetSQL gives the
 * DispatchPersonnel select, GetWhereClause limits it to DispatchGuid through one parameter, and
 * GetObjectFromReader turns each returned row into a DispatchPersonnel. The criteria can be saved
 * to and restored from JSON text or a UTF-8 file; Factory is excluded from that, so it has to be
 * set again on a restored object.
 */
using GalnoBex.Controls;
using GalnoBex.Data;
using GalnoBex.Json;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;

namespace Alravik.VisualCasino.BL
{
    public class DispatchPersonnelSearchCriteria : ISearchCriteria
    {
        public static DispatchPersonnelSearchCriteria FromJsonFile(string fileName)
        {
            return FromJsonText(File.ReadAllText(fileName, System.Text.Encoding.UTF8));
        }
        public static DispatchPersonnelSearchCriteria FromJsonText(string text)
        {
            DispatchPersonnelSearchCriteria retval = new DispatchPersonnelSearchCriteria();
            return Json.ToObject<DispatchPersonnelSearchCriteria>(text, true);
        }

        public string SerializeJson()
        {
            return Json.ToString(this, true);
        }

        #region Variables

        #endregion


        #region Properties

        public Guid DispatchGuid { get; set; }
        public string Title { get { return title; } set { title = value; } }

        public bool ForAutoRefresh { get; set; }

        public Guid SearchGuid { get; set; }

        /// <summary>
        /// Excluded from JSON so a connection factory is never written into saved criteria.
        /// </summary>
        [JsonIgnore]
        public IDatabaseConnectionFactory Factory { get; set; }

        public ColumnSorter ColumnSorter => null;
        string title = "Dispatch Personnel";


        private DateTime LastSearchDate = DateTime.Now;
        #endregion

        #region ISearchCriteria Members

        public string GetSQL()
        {
            return DispatchPersonnel.GetPropertiesSelectFrom();
        }



        public string GetWhereClause(out Dictionary<string, object> parameters)
        {
            string retval = "";
            parameters = new Dictionary<string, object>();

            string oper = "";
            string joiner = " \r\nAND ";

            LastSearchDate = DateTime.Now;

            retval += oper + "DispatchPersonnels.DispatchGuid = @DispatchGuid";
            oper = joiner;
            parameters.Add("DispatchGuid", DispatchGuid);

            if (!string.IsNullOrEmpty(retval))
            {
                retval = "WHERE " + retval;
            }
            return retval;
        }

        public string GetOptionsDisplay()
        {
            return "";
        }


        public ILoader GetObjectFromReader(DbDataReader reader)
        {
            DispatchPersonnel retval = new DispatchPersonnel();
            retval.SetPropertiesWithReader(reader);
            return retval;
        }

        /// <summary>
        /// Two nulls count as equal and a single null as unequal; otherwise the rows are compared
        /// by DispatchPersonnelGuid. If either object is not a DispatchPersonnel the cast throws
        /// and the catch returns false.
        /// </summary>
        public bool IsEqual(object obj1, object obj2)
        {
            try
            {
                if (obj1 == null && obj2 == null)
                {
                    return true;
                }
                if (obj1 == null)
                {
                    return false;
                }
                if (obj2 == null)
                {
                    return false;
                }

                DispatchPersonnel driver1 = (DispatchPersonnel)obj1;
                DispatchPersonnel driver2 = (DispatchPersonnel)obj2;



                return driver1.DispatchPersonnelGuid.Equals(driver2.DispatchPersonnelGuid);
            }
            catch
            {
                return false;
            }
        }


        #endregion


    }
}
