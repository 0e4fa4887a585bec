/*
 * Describes a search that lists saved CustomSearch records for one Module, which defaults to
 * Incident. GetSQL reuses CustomSearch's SELECT text, GetWhereClause adds a Module filter with its
 * parameter, and GetObjectFromReader turns each row into a CustomSearch. IsEqual matches records
 * by Guid.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Alravik.VisualCasino.BL.Modules;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL
{
    public class CustomSearchCriteria : ISearchCriteria
    {
        public Module Module { get; set; }
        public CustomSearchCriteria()
        {
            Module = Module.Incident;
            
        }
        string title = "Custom Search";
        public string Title { get { return title; } set { title = value; } }
        public bool ForAutoRefresh { get; set; }
        public Guid SearchGuid { get; set; }
        public IDatabaseConnectionFactory Factory { get; set; }
        public string GetSQL()
        {
            CustomSearch cs = new CustomSearch();
            return cs.SelectQuery;
        }
        public string GetWhereClause(out Dictionary<string, object> parameters)
        {
            parameters = new Dictionary<string, object>();
            // The module is passed as its enum name, which matches how CustomSearch stores the
            // Module column.
            parameters.Add("Module", Module.ToString());
            return "WHERE CustomSearches.Module = @Module";
        }
        public string GetOptionsDisplay()
        {
            return "Module: " + ModuleEnums.ToDisplay(Module);
        }

        public ILoader GetObjectFromReader(DbDataReader reader)
        {
            CustomSearch cs = new CustomSearch();
            cs.SetProperties(reader);
            return cs;
        }

        /// <summary>
        /// Two nulls are equal and a single null is not; otherwise records match on
        /// CustomSearchGuid alone, so changes to name or JSON don't affect equality. Arguments that
        /// are not CustomSearch make the casts throw InvalidCastException.
        /// </summary>
        public bool IsEqual(object obj1, object obj2)
        {
            if (obj1 == null && obj2 == null)
                return true;
            if (obj1 == null || obj2 == null)
                return false;
            CustomSearch cs1 = (CustomSearch)obj1;
            CustomSearch cs2 = (CustomSearch)obj2;
            return (cs1.CustomSearchGuid.Equals(cs2.CustomSearchGuid));

        }
    }
}
