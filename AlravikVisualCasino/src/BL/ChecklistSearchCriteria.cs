/*
 * Collects the filters chosen for a checklist search and renders them two ways: OptionsDisplay as
 * a readable summary and WhereClauseSQL as a SQL WHERE clause. Both test the shared filters in the
 * same order and skip any filter left at its empty value: an empty string, Guid.Empty, a missing
 * date bound or no statuses. The WHERE text refers to the aliases Checklists, CreatedByUsers and
 * ChecklistTypes, so it fits only a query that defines them. ClearanceUserGUID and ChecklistModule
 * shape the SQL but do not appear in the summary.
 */
using Renronia;
using Renronia.Data;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Alravik.VisualCasino.BL
{
	class ChecklistSearchCriteria
	{
		public string Keyword = string.Empty;
		public Guid ChecklistTypeGUID = Guid.Empty;
		public string ChecklistTypeName = "";
		public Guid CreatedByUserGUID = Guid.Empty;
		public string CreatedByUserName = "";
		/// <summary>
		/// The date filter applies only when both bounds are set; a single bound is ignored in both
		/// the summary and the SQL.
		/// </summary>
		public DateTime? StartDateLow;
		public DateTime? StartDateHigh;
		public List<ChecklistStatus> ChecklistStatuses = new List<ChecklistStatus>();
		public Guid ClearanceUserGUID = Guid.Empty;
		public ChecklistModule ChecklistModule;

		#region Public Properties	    
		public string OptionsDisplay
		{
			get
			{
				string result = "";

				if (!string.IsNullOrEmpty(Keyword))
				{
					// Parts are joined with ", " in a fixed order: keyword, type, creator, date,
					// status.
					result = result.AddToken("General Search: " + Keyword, ", ");
				}

				if (!ChecklistTypeGUID.Equals(Guid.Empty))
				{
					// The type and creator names are shown as stored, but only the GUIDs decide
					// whether these parts appear.
					result = result.AddToken("Custom Form Type: " + ChecklistTypeName, ", ");
				}

				if (!CreatedByUserGUID.Equals(Guid.Empty))
				{
					result = result.AddToken("Created By: " + CreatedByUserName, ", ");
				}

				if (StartDateHigh.HasValue && StartDateLow.HasValue)
				{
				
					result = result.AddToken("Custom Form Date: " + VisualCasinoToolkit.DateFormatterDisplay(StartDateLow.Value)+ " - "+ VisualCasinoToolkit.DateFormatterDisplay(StartDateHigh.Value), ", ");
				}

				if(ChecklistStatuses.Count > 0)
				{
					string inStr = "";

					foreach (ChecklistStatus cs in ChecklistStatuses)
					{
						inStr = inStr.AddToken(ChecklistEnums.ChecklistStatusToName(cs),", ");
					}

					// One status is shown bare, while two or more are shown in parentheses, as in
					// "(a, b)".
					if(ChecklistStatuses.Count > 1)
					{
						inStr = "(" + inStr + ")";
					}

					result = result.AddToken("Custom Form Status: " + inStr, ", ");
				}

				return result;
			}
		}

		public string WhereClauseSQL
		{
			get
			{	
				string result = "";
				
				if (!string.IsNullOrEmpty(Keyword))
				{
					string keywordWhereClause = "";
                    
					// The keyword matches as a substring of the checklist number or of any answer
					// value on the checklist, and these alternatives are ORed together.
					keywordWhereClause = keywordWhereClause.AddToken("Checklists.ChecklistNumber LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\n");

					string altField = "EXISTS \r\n                            (SELECT *\r\n                              FROM Checklists AS ChecklistsKeywords\r\n                              INNER JOIN ChecklistFields\r\n                              ON ChecklistsKeywords.ChecklistGuid = ChecklistFields.ChecklistGuid\r\n\r\n                              WHERE ChecklistFields.ChecklistGUID = Checklists.ChecklistGUID\r\n                              AND (   ChecklistFields.Value LIKE " + Toolkit.QuotedStr("%" + Keyword + "%") + "))";

					keywordWhereClause = keywordWhereClause.AddToken(altField, " OR ");
					
					//split string by names - first or last
					string[] explodedKeyword = Keyword.Split(new char[] { ' ', ',', '\n', '\t' });
					string personNameWhereClause = "";
					// Placeholder table name, replaced with Persons in both person subqueries
					// below so the name test is built only once.
					string personTypeStr = "~tablename~";
					foreach (string k in explodedKeyword)
					{
						// Adjacent separators produce empty pieces, which are skipped. Each
						// remaining piece must appear in the first, middle or last name, and the
						// pieces are ANDed: "ab cd" needs both ab and cd to match.
						if (k.Length > 0)
						{
							string thisK = Toolkit.QuotedStr("%" + k + "%");

							string f = "(" + personTypeStr + ".FirstName LIKE " + thisK +
										" OR " + personTypeStr + ".MiddleName LIKE " + thisK +
											" OR " + personTypeStr + ".LastName LIKE " + thisK + ")";

							personNameWhereClause = personNameWhereClause.AddToken(f, " AND ");
						}
					}

					// If no piece remains, for example when the keyword is only spaces, the name
					// test becomes 1 = 0. The subqueries stay valid SQL and can still match on the
					// number columns.
					personNameWhereClause = personNameWhereClause.Length > 0
						? " (" + personNameWhereClause + ") "
						: " (1 = 0) ";

					//name
					string wc = @"EXISTS 
                        (
                            SELECT *
                            FROM Checklists AS ChecklistsKeywords
                            INNER JOIN ChecklistFields
                            ON ChecklistsKeywords.ChecklistGuid = ChecklistFields.ChecklistGuid

                            INNER JOIN ChecklistTypeFields
                            ON ChecklistFields.ChecklistTypeFieldGuid = ChecklistTypeFields.ChecklistTypeFieldGuid
                            AND ChecklistTypeFields.ChecklistFieldDataType IN ('Patron', 'Employee')

                            INNER JOIN Persons
                            ON ChecklistFields.Value = CAST(Persons.PersonGuid AS VARCHAR(40))

                            WHERE ChecklistFields.ChecklistGUID = Checklists.ChecklistGUID
                            AND ( 
                                Persons.EmployeeNumber LIKE " + Toolkit.QuotedStr("%" + Keyword + "%") + @" OR
                                Persons.AccountNumber LIKE " + Toolkit.QuotedStr("%" + Keyword + "%") + @" OR  
                                " + personNameWhereClause.Replace(personTypeStr, "Persons") + @"
                            )
                        )";

					// Patron and Employee answers store the person GUID as text, so this subquery
					// joins Value to the cast PersonGuid and then matches employee number, account
					// number or name.
					keywordWhereClause = keywordWhereClause.AddToken(wc, " OR ");

					//patron from complaint fields
					string s = @"EXISTS 
                            (
                                SELECT *
                                FROM Checklists AS ChecklistsKeywords
                                INNER JOIN Persons
                                ON ChecklistsKeywords.PatronGuid = Persons.PersonGuid

                                WHERE ChecklistsKeywords.ChecklistGuid = Checklists.ChecklistGuid
                                AND (   
                                    Persons.AccountNumber LIKE " + Toolkit.QuotedStr("%" + Keyword + @"%") + @" OR
                                    " + personNameWhereClause.Replace(personTypeStr, "Persons") + @"
                                )
                            )";

					// This alternative covers the patron linked directly on the checklist through
					// PatronGuid, not through an answer field.
					keywordWhereClause = keywordWhereClause.AddToken(s, " OR ");

					// The OR alternatives are wrapped in parentheses so that the AND filters added
					// after them apply to all of them.
					result = result.AddToken("(" + keywordWhereClause + ")", " AND ");
				}

				if (!ChecklistTypeGUID.Equals(Guid.Empty))
				{
					result = result.AddToken("Checklists.ChecklistTypeGUID = " + Toolkit.GuidToQuotedStr(ChecklistTypeGUID), " AND\n");
				}

				if (!CreatedByUserGUID.Equals(Guid.Empty))
				{
					result = result.AddToken("CreatedByUsers.UserGUID = " + Toolkit.GuidToQuotedStr(CreatedByUserGUID), " AND\n");
				}
				
				if (StartDateHigh.HasValue && StartDateLow.HasValue)
				{				
					// BETWEEN includes both bounds.
					result = result.AddToken("Checklists.ChecklistDate BETWEEN " + Toolkit.DateTimeToSQL(StartDateLow.Value) + " AND " + Toolkit.DateTimeToSQL(StartDateHigh.Value), " AND\n");
				}
				
				if(ChecklistStatuses.Count > 0)
				{
					string inStr = "";

					foreach(ChecklistStatus cs in ChecklistStatuses)
					{
						inStr = inStr.AddToken(Toolkit.QuotedStr(cs.ToString()), ", ");
					}

					// SQL IN needs parentheses even for a single status, unlike the summary.
					// Statuses are compared by enum member name, not by display name.
					inStr = "(" + inStr + ")";
					
					result = result.AddToken("ChecklistStatus IN " + inStr, " AND ");
				}

				if (!ClearanceUserGUID.Equals(Guid.Empty))
				{
					// A user may see a checklist they created, or one whose IsPublicClearance is
					// nonzero or NULL, since ISNULL treats a missing value as public. They may
					// also see one linked to a clearance group that contains a group they belong
					// to.
					string clearanceWhereClause = @"  (CreatedByUsers.UserGUID = " + Toolkit.GuidToQuotedStr(ClearanceUserGUID) + @") OR
                            (ISNULL(Checklists.IsPublicClearance, 1) <> 0) OR
                            EXISTS
                            (   SELECT *
                                FROM ChecklistClearanceGroups
                                  INNER JOIN ClearanceGroupGroups
                                    INNER JOIN Groups
                                      INNER JOIN UserGroups
                                      ON UserGroups.GroupGUID = Groups.GroupGUID
                                    ON Groups.GroupGUID = ClearanceGroupGroups.GroupGUID
                                  ON ClearanceGroupGroups.ClearanceGroupGUID = ChecklistClearanceGroups.ClearanceGroupGUID
                                WHERE ChecklistClearanceGroups.ChecklistGUID = Checklists.ChecklistGUID
                                AND UserGroups.UserGUID = " + Toolkit.GuidToQuotedStr(ClearanceUserGUID) + ")";

					// The earlier filters are put in parentheses before the AND because the
					// clearance test contains ORs. Without the brackets, a public or creator match
					// would escape every other filter.
					if (string.IsNullOrEmpty(result))
						result = "(" + clearanceWhereClause + ")";
					else
						result = Toolkit.AddToken("(" + result + ")", "(" + clearanceWhereClause + ")", " AND\n");
				}

				// For ComplianceAVS, checklist types with no module also match, while every other
				// module needs an exact match. A module filter is added in every case.
				if(ChecklistModule == ChecklistModule.ComplianceAVS)
				{
					result = result.AddToken("(ChecklistTypes.ChecklistModule IS NULL OR ChecklistTypes.ChecklistModule = " + SQLUtils.ToQuotedString(ChecklistModule.ToString()) + ")", " AND ");
				}
				else
				{
					result = result.AddToken("ChecklistTypes.ChecklistModule = " + SQLUtils.ToQuotedString(ChecklistModule.ToString()), " AND ");
				}

				if (!string.IsNullOrEmpty(result))
				{
					// The WHERE keyword is added only when some filter text exists.
					result = "WHERE " + result;
				}

				return result;
			}
		}			
		#endregion Public Properties	    	    
	}
}
