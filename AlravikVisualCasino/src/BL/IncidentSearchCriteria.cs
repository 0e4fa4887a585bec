/*
 * Turns a set of incident filter values into a SQL WHERE clause and a readable summary of the
 * active filters. It also acts as the ISearchCriteria that pairs that clause with the incident
 * SELECT from Incident and builds Incident objects from result rows. Callers fill the public
 * fields. Guid.Empty, empty strings, null dates, false flags and empty lists each leave that
 * filter off. WhereClauseSQL and OptionsDisplay are rebuilt from those fields on every read, and
 * all values are written into the SQL text itself, which is why GetWhereClause hands back no
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using GalnoBex.Data;
using static Renronia.Toolkit;

namespace Alravik.VisualCasino.BL
{
    #region IncidentSearchCriteria
    public class IncidentSearchCriteria : ISearchCriteria
    {
        /// <summary>
        /// Free-text term searched across incident columns and across linked persons, notes,
        /// attachments, videos, investigations and cameras; when set, an exact IncidentNumber match
        /// also gets past every other filter except clearance.
        /// </summary>
        public string Keyword = string.Empty;
        public string SourceTypeDesc = string.Empty;
        public Guid GeneralLocationGUID = Guid.Empty;
        /// <summary>
        /// Each name field beside a GUID feeds only OptionsDisplay; the GUID alone decides the SQL,
        /// so a name set without its GUID shows nothing and filters nothing.
        /// </summary>
        public string GeneralLocationName = "";
        public Guid SpecificLocationGUID = Guid.Empty;
        public string SpecificLocationName = "";
        public Guid IncidentTypeGUID = Guid.Empty;
        public string IncidentTypeName = "";
        public Guid IncidentSubTypeGUID = Guid.Empty;
        public string IncidentSubTypeName = "";
        public Guid CreatedByUserGUID = Guid.Empty;
        public string CreatedByUserName = "";
        public Guid ApprovedByUserGUID = Guid.Empty;
        public string ApprovedByUserName = "";
        /// <summary>
        /// Takes precedence over ApprovedByUserGUID: when true, any approved incident matches and
        /// the specific approver is ignored in both the SQL and the display.
        /// </summary>
        public bool ApprovedByAll = false;
        public Guid PersonGUID = Guid.Empty;
        public string PersonName = "";
        /// <summary>
        /// Bounds on Incidents.ReportedDate, applied inclusively with BETWEEN only when both are
        /// set; a single bound on its own is ignored.
        /// </summary>
        public DateTime? StartDateLow = null;
        public DateTime? StartDateHigh = null;
        public DateTime? LastModifiedDate = null;
        public bool HasVideo = false;
        public bool PoliceInvolved = false;
        public bool GamingCommissionNotified = false;
        /// <summary>
        /// Each list becomes an IN filter; an empty list means no filter rather than no match.
        /// </summary>
        public List<IncidentStatus> IncidentStatuses = new List<IncidentStatus>();
        public List<IncidentStage> IncidentStages = new List<IncidentStage>();
        public string GamingCommissionInfo = "";
        public string PoliceInfo = "";
        /// <summary>
        /// Setting both ProactiveOnly and ReactiveOnly adds IsProactive &lt;&gt; 0 and IsProactive
        /// = 0 together, so no row can match.
        /// </summary>
        public bool ProactiveOnly { get; set; }
        public bool ReactiveOnly { get; set; }
        /// <summary>
        /// When true, OptionsDisplay leaves out the status list if it is exactly Open and Closed,
        /// and the stage list if it is exactly the five standard stages.
        /// </summary>
        public bool OptionsDisplayIgnoreDefaults = true;
        /// <summary>
        /// When set, limits results to incidents this user may see, through the clearance step near
        /// the end of WhereClauseSQL.
        /// </summary>
        public Guid ClearanceUserGUID = Guid.Empty;
        public bool IsExecutiveSummaryOnly { get; set; }

        /// <summary>
        /// Builds the clause in a fixed order: the keyword group, the field filters, the
        /// exact-number OR, the clearance AND, and finally the WHERE prefix. The last three must
        /// stay in this order, because the exact-number branch wraps everything built so far and
        /// clearance must wrap that whole result.
        /// </summary>
        public string WhereClauseSQL
        {
            get
            {
                string where = "";

                if (!string.IsNullOrEmpty(Keyword))
                {
                    string keywordWhere = "";

                    // The keyword group ORs many LIKE tests, each wrapping Keyword in % wildcards
                    // so it matches as a substring anywhere in the column.
                    keywordWhere = AddToken(keywordWhere, "Incidents.IncidentNumber LIKE " +
                                            QuotedStr("%" + Keyword + "%"), " OR\n");
                    string person_exists_nameLike = "";
                    // Splitting on space, comma, newline and tab gives the name terms; for example
                    // 'Ann Lee' yields two groups joined by AND, so both terms must match the
                    // first, middle or last name of the same row. Empty pieces from repeated
                    // separators are skipped.
                    foreach (string name in Keyword.Split(new char[] { ' ', ',', '\n', '\t' }))
                    {
                        if (name.Length > 0)
                        {
                            string quoted = QuotedStr("%" + name + "%");
                            // ~tablename~ is a placeholder filled in twice below, once with
                            // Persons and once with Aliases.
                            string name_search = "(~tablename~.FirstName LIKE " + quoted + " OR " +
                                                    "~tablename~.MiddleName LIKE " + quoted + " OR " +
                                                    "~tablename~.LastName LIKE " + quoted + ")";
                            person_exists_nameLike = AddToken(person_exists_nameLike, name_search, " AND ");
                        }
                    }
                    // If no name term survives, as with a keyword made only of commas, the group
                    // becomes (1 = 0), so the name part never matches while the rest of the OR
                    // still works.
                    person_exists_nameLike = person_exists_nameLike.Length > 0
                        ? " (" + person_exists_nameLike + ") "
                        : " (1 = 0) ";

                    // Matches a linked person by employee number, by account number, or by the
                    // name terms against either the person row or one of their aliases; the LEFT
                    // JOIN keeps persons who have no alias.
                    string incidentsPersonSql = @"EXISTS 
                            (SELECT *
                            FROM IncidentPersons
                              INNER JOIN Persons
                                    LEFT JOIN Aliases
                                    ON Aliases.PersonGuid = Persons.PersonGUID
                              ON Persons.PersonGUID = IncidentPersons.PersonGUID
                            WHERE IncidentPersons.IncidentGUID = Incidents.IncidentGUID
                            AND (   Persons.EmployeeNumber LIKE " + QuotedStr("%" + Keyword + "%") + @" OR
                                    Persons.AccountNumber LIKE " + QuotedStr("%" + Keyword + "%") + @" OR
                                    " + person_exists_nameLike.Replace("~tablename~", "Persons") + @" OR
                                    " + person_exists_nameLike.Replace("~tablename~", "Aliases") + "))";

                    keywordWhere = AddToken(keywordWhere, incidentsPersonSql, " OR ");
                    keywordWhere = AddToken(keywordWhere, "Incidents.Description LIKE " +
                                            QuotedStr("%" + Keyword + "%"), " OR ");
                    keywordWhere = AddToken(keywordWhere, "Incidents.BriefDescription LIKE " +
                                            QuotedStr("%" + Keyword + "%"), " OR ");
                    keywordWhere = AddToken(keywordWhere, "Incidents.GamingCommissionReference LIKE " +
                                            QuotedStr("%" + Keyword + "%"), " OR ");
                    keywordWhere = AddToken(keywordWhere, "Incidents.GamingCommissionInfo LIKE " +
                                            QuotedStr("%" + Keyword + "%"), " OR ");
                    keywordWhere = AddToken(keywordWhere, "Incidents.PoliceInfo LIKE " +
                                            QuotedStr("%" + Keyword + "%"), " OR ");

                    // Notes and investigations are filtered through
                    // ClearanceGroup.GetClearanceWhere, so keyword hits in them are held to that
                    // condition; the video and camera subqueries below carry no such condition.
                    string notesLargeCommentSql = @"
EXISTS
    (SELECT * 
    FROM IncidentNotes
    WHERE IncidentNotes.IncidentGuid = Incidents.IncidentGuid
    AND LargeComments LIKE " + QuotedStr("%" + Keyword + "%") + @"
    AND " + ClearanceGroup.GetClearanceWhere("IncidentNote", "IncidentNotes", true) + @"
)";
                    keywordWhere = AddToken(keywordWhere, notesLargeCommentSql, " OR ");

                    // Attachments match on file name or description and are also passed through
                    // GetClearanceWhere, here with false as the third argument.
                    string attachmentFileNameSql = @"
EXISTS
    (SELECT * 
    FROM IncidentAttachments
    WHERE IncidentAttachments.IncidentGuid = Incidents.IncidentGuid
    AND (FileName LIKE " + QuotedStr("%" + Keyword + "%") + @" OR Description LIKE " + QuotedStr("%" + Keyword + "%") + @")
    AND " + ClearanceGroup.GetClearanceWhere("IncidentAttachment", "IncidentAttachments", false) + @"
)";
                    keywordWhere = AddToken(keywordWhere, attachmentFileNameSql, " OR ");

                    // Videos match on identifier, releaser or comments.
                    string videoSql = @"
EXISTS
    (SELECT * 
    FROM IncidentVideos
    WHERE IncidentVideos.IncidentGuid = Incidents.IncidentGuid
    AND (VideoIdentifier LIKE " + QuotedStr("%" + Keyword + "%") + @" 
            OR ReleasedBy LIKE " + QuotedStr("%" + Keyword + "%") + @" 
            OR Comments LIKE " + QuotedStr("%" + Keyword + "%") + @")    
)";
                    keywordWhere = AddToken(keywordWhere, videoSql, " OR ");

                    string investigationSql = @"
EXISTS
    (SELECT * 
    FROM IncidentInvestigations
    WHERE IncidentInvestigations.IncidentGuid = Incidents.IncidentGuid
    AND (LargeComments LIKE " + QuotedStr("%" + Keyword + "%") + @")    
    AND " + ClearanceGroup.GetClearanceWhere("IncidentInvestigation", "IncidentInvestigations", true) + @"
)";
                    keywordWhere = AddToken(keywordWhere, investigationSql, " OR ");

                    // Cameras match on camera number or comments.
                    string cameraSql = @"
EXISTS
    (SELECT * 
    FROM IncidentCameras
    WHERE IncidentCameras.IncidentGuid = Incidents.IncidentGuid
    AND (CameraNumber LIKE " + QuotedStr("%" + Keyword + "%") + @" 
            OR Comments LIKE " + QuotedStr("%" + Keyword + "%") + @")    
)";
                    keywordWhere = AddToken(keywordWhere, cameraSql, " OR ");

                    where = AddToken(where, "(" + keywordWhere + ")", " AND ");
                }

                // Matches either the free-text source description or the source name;
                // IncidentSources is referenced outside any subquery, so the query this clause is
                // attached to must expose that table.
                if (!string.IsNullOrEmpty(SourceTypeDesc))
                {
                    string sourceWhere = "";
                    sourceWhere = AddToken(sourceWhere, "Incidents.SourceDescription LIKE " +
                                            QuotedStr("%" + SourceTypeDesc + "%"), " OR\n");

                    sourceWhere = AddToken(sourceWhere, "IncidentSources.IncidentSourceName LIKE " +
                                            QuotedStr("%" + SourceTypeDesc + "%"), " OR\n");
                    where = AddToken(where, "(" + sourceWhere + ")", " AND ");
                }

                // The police and gaming-commission text filters are substring matches ANDed with
                // the rest, kept apart from the keyword's OR group.
                if (!string.IsNullOrEmpty(PoliceInfo))
                    where = AddToken(where, "Incidents.PoliceInfo LIKE " +
                                            QuotedStr("%" + PoliceInfo + "%"), " AND\n");

                if (!string.IsNullOrEmpty(GamingCommissionInfo))
                    where = AddToken(where, "Incidents.GamingCommissionInfo LIKE " +
                                            QuotedStr("%" + GamingCommissionInfo + "%"), " AND\n");

                // Each GUID filter is a plain equality test and is skipped when its GUID is
                // Guid.Empty.
                if (!GeneralLocationGUID.Equals(Guid.Empty))
                    where = AddToken(where, "Incidents.GeneralLocationGUID = " +
                                            GuidToQuotedStr(GeneralLocationGUID), " AND\n");

                if (!SpecificLocationGUID.Equals(Guid.Empty))
                    where = AddToken(where, "Incidents.SpecificLocationGUID = " +
                                            GuidToQuotedStr(SpecificLocationGUID), " AND\n");

                if (!IncidentTypeGUID.Equals(Guid.Empty))
                    where = AddToken(where, "Incidents.IncidentTypeGUID = " +
                                            GuidToQuotedStr(IncidentTypeGUID), " AND\n");

                if (!IncidentSubTypeGUID.Equals(Guid.Empty))
                    where = AddToken(where, "Incidents.IncidentSubTypeGUID = " +
                                            GuidToQuotedStr(IncidentSubTypeGUID), " AND\n");

                if (!CreatedByUserGUID.Equals(Guid.Empty))
                    where = AddToken(where, "Incidents.CreatedByUserGUID = " +
                                            GuidToQuotedStr(CreatedByUserGUID), " AND\n");

                if (ApprovedByAll)
                {
                    where = AddToken(where, "Incidents.ApprovedByUserGUID IS NOT NULL", " AND\n");
                }
                else if (!ApprovedByUserGUID.Equals(Guid.Empty))
                {
                    where = AddToken(where, "Incidents.ApprovedByUserGUID = " +
                                            GuidToQuotedStr(ApprovedByUserGUID), " AND\n");
                }

                if (StartDateHigh.HasValue && StartDateLow.HasValue)
                {
                    where = AddToken(where, "Incidents.ReportedDate BETWEEN " + DateTimeToSQL(StartDateLow.Value) +
                                            " AND " + DateTimeToSQL(StartDateHigh.Value), " AND\n");
                }

                // Inclusive lower bound only; there is no upper limit on the modification date.
                if (LastModifiedDate.HasValue)
                {
                    where = AddToken(where, "Incidents.LastModifiedDate >= " + DateTimeToSQL(LastModifiedDate.Value), " AND\n");
                }

                // Each status is written by its enum name through QuotedStr, so a list of Open and
                // Closed gives an IN list of those two quoted names; the column name is
                // unqualified.
                if (IncidentStatuses.Count > 0)
                {
                    string statusCSV = "";
                    foreach (IncidentStatus type in IncidentStatuses)
                    {
                        statusCSV = AddToken(statusCSV, QuotedStr(type.ToString()), ", ");
                    }
                    statusCSV = "(" + statusCSV + ")";
                    where = AddToken(where, "IncidentStatus IN " + statusCSV, " AND ");
                }

                // Stages use their enum names here, not the display names that OptionsDisplay gets
                // from IncidentStageToName.
                if (IncidentStages.Count > 0)
                {
                    string stageCSV = "";
                    foreach (IncidentStage type in IncidentStages)
                    {
                        stageCSV = AddToken(stageCSV, QuotedStr(type.ToString()), ", ");
                    }
                    stageCSV = "(" + stageCSV + ")";
                    where = AddToken(where, "IncidentStage IN " + stageCSV, " AND ");
                }

                // Unlike the keyword search, this matches one exact person by GUID through
                // IncidentPersons.
                if (!PersonGUID.Equals(Guid.Empty))
                {
                    string personInvolvedSql = @"EXISTS 
                            (SELECT *
                            FROM IncidentPersons
                            WHERE IncidentPersons.IncidentGUID = Incidents.IncidentGUID
                            AND IncidentPersons.PersonGUID = " + GuidToQuotedStr(PersonGUID) + ")";

                    where = AddToken(where, personInvolvedSql, " AND ");
                }

                // Needs at least one IncidentVideos row, whatever its content.
                if (HasVideo)
                {
                    string videoSql = @"EXISTS 
                            (SELECT *
                            FROM IncidentVideos
                            WHERE IncidentVideos.IncidentGUID = Incidents.IncidentGUID)";

                    where = AddToken(where, videoSql, " AND ");
                }

                // Flag columns are tested as <> 0, so any nonzero value counts as set.
                if (PoliceInvolved) where = AddToken(where, "Incidents.IsPoliceInvolved <> 0", " AND ");

                if (IsExecutiveSummaryOnly) where = AddToken(where, "Incidents.IsExecutiveSummary <> 0", " AND ");

                if (GamingCommissionNotified) where = AddToken(where, "Incidents.IsGamingCommissionNotified <> 0", " AND ");

                if (ProactiveOnly) where = AddToken(where, "Incidents.IsProactive <> 0", " AND ");

                if (ReactiveOnly) where = AddToken(where, "Incidents.IsProactive = 0", " AND ");

                // With a keyword, an incident whose number equals it exactly is returned even when
                // other filters exclude it. For example, keyword 'INC-7' combined with a location
                // filter still finds INC-7 at another location. The where string is never empty
                // here, because the keyword group was added above.
                if (!string.IsNullOrEmpty(Keyword))
                {
                    where = AddToken("(" + where + ")", "(Incidents.IncidentNumber = " + QuotedStr(Keyword) + ")", " OR\n");
                }

                if (!ClearanceUserGUID.Equals(Guid.Empty))
                {
                    // An incident is visible when this user created it, when it is marked public,
                    // or when the user belongs, through UserGroups, to a group inside one of the
                    // incident's clearance groups.
                    string notPublicWhere = @"  (Incidents.CreatedByUserGUID = " + GuidToQuotedStr(ClearanceUserGUID) + @") OR
                            (Incidents.IsPublicClearance <> 0) OR
                            EXISTS
                            (   SELECT *
                                FROM IncidentClearanceGroups
                                  INNER JOIN ClearanceGroupGroups
                                    INNER JOIN Groups
                                      INNER JOIN UserGroups
                                      ON UserGroups.GroupGUID = Groups.GroupGUID
                                    ON Groups.GroupGUID = ClearanceGroupGroups.GroupGUID
                                  ON ClearanceGroupGroups.ClearanceGroupGUID = IncidentClearanceGroups.ClearanceGroupGUID
                                WHERE IncidentClearanceGroups.IncidentGUID = Incidents.IncidentGUID
                                AND UserGroups.UserGUID = " + GuidToQuotedStr(ClearanceUserGUID) + ")";

                    // Parentheses around both sides keep the OR branches of the keyword step and
                    // of the clearance test from mixing with the AND between them.
                    if (string.IsNullOrEmpty(where))
                        where = notPublicWhere;
                    else
                        where = AddToken("(" + where + ")", "(" + notPublicWhere + ")", " AND\n");
                }

                // When no filter is active the result is an empty string rather than a bare WHERE.
                if (!string.IsNullOrEmpty(where)) where = "WHERE " + where;
                return where;
            }
        }

        /// <summary>
        /// Builds a comma-separated summary of the active filters, following the same on and off
        /// tests as the SQL but showing the stored names instead of GUIDs; an empty string means no
        /// filter is active.
        /// </summary>
        public string OptionsDisplay
        {
            get
            {
                string display = "";

                if (!string.IsNullOrEmpty(Keyword))
                    display = AddToken(display, "General Search: " + Keyword, ", ");

                if (!string.IsNullOrEmpty(SourceTypeDesc))
                    display = AddToken(display, "Source / Reported By: " + SourceTypeDesc, ", ");

                if (!GeneralLocationGUID.Equals(Guid.Empty))
                    display = AddToken(display, "General Location: " + GeneralLocationName, ", ");

                if (!SpecificLocationGUID.Equals(Guid.Empty))
                    display = AddToken(display, "Specific Location: " + SpecificLocationName, ", ");

                if (!IncidentTypeGUID.Equals(Guid.Empty))
                    display = AddToken(display, "Incident Type: " + IncidentTypeName, ", ");

                if (!IncidentSubTypeGUID.Equals(Guid.Empty))
                    display = AddToken(display, "Incident Sub Type: " + IncidentSubTypeName, ", ");

                if (!CreatedByUserGUID.Equals(Guid.Empty))
                    display = AddToken(display, "Operator: " + CreatedByUserName, ", ");

                if (ApprovedByAll)
                    display = AddToken(display, "Approved", ", ");
                else if (!ApprovedByUserGUID.Equals(Guid.Empty))
                    display = AddToken(display, "Approved By: " + ApprovedByUserName, ", ");

                // Dates go through the VisualCasinoToolkit formatters; the reported range appears
                // only when both bounds are set, matching the SQL.
                if (StartDateHigh.HasValue && StartDateLow.HasValue)
                    display = AddToken(display,
                                    "Reported Date: " + VisualCasinoToolkit.DateFormatterDisplay(StartDateLow.Value) + " - " +
                                    VisualCasinoToolkit.DateFormatterDisplay(StartDateHigh.Value), ", ");

                if (LastModifiedDate.HasValue)
                    display = AddToken(display,
                                    "Last Modified Date: " +
                                    VisualCasinoToolkit.DateTimeFormatterDisplay(LastModifiedDate.Value), ", ");

                // The status entry is skipped only when the list is exactly Open and Closed and
                // defaults are ignored. A single status shows on its own, while several are
                // wrapped in parentheses, such as (Open, Closed) when defaults are not ignored.
                if (!(IncidentStatuses.Count == 2 && OptionsDisplayIgnoreDefaults &&
                                IncidentStatuses.Contains(IncidentStatus.Closed) &&
                                IncidentStatuses.Contains(IncidentStatus.Open)))
                {
                    if (IncidentStatuses.Count > 0)
                    {
                        string statusDisplay = "";
                        foreach (IncidentStatus type in IncidentStatuses)
                        {
                            statusDisplay = AddToken(statusDisplay, type.ToString(), ", ");
                        }
                        if (IncidentStatuses.Count > 1)
                            statusDisplay = "(" + statusDisplay + ")";
                        display = AddToken(display, "Incident Status: " + statusDisplay, ", ");
                    }
                }

                // The same default check for stages needs a count of exactly five and all five
                // named stages present.
                if (!(IncidentStages.Count == 5 && OptionsDisplayIgnoreDefaults &&
                    IncidentStages.Contains(IncidentStage.New) &&
                    IncidentStages.Contains(IncidentStage.ApprovalDeclined) &&
                    IncidentStages.Contains(IncidentStage.PendingApproval) &&
                    IncidentStages.Contains(IncidentStage.SentToDepartment) &&
                    IncidentStages.Contains(IncidentStage.Completed)
                    ))
                {
                    if (IncidentStages.Count > 0)
                    {
                        string statusDisplay = "";
                        foreach (IncidentStage type in IncidentStages)
                        {
                            statusDisplay = AddToken(statusDisplay, IncidentEnums.IncidentStageToName(type), ", ");
                        }
                        if (IncidentStages.Count > 1)
                            statusDisplay = "(" + statusDisplay + ")";
                        display = AddToken(display, "Incident Stage: " + statusDisplay, ", ");
                    }
                }

                if (!PersonGUID.Equals(Guid.Empty))
                    display = AddToken(display, "Person Involved: " + PersonName, ", ");

                if (HasVideo)
                    display = AddToken(display, "Has Video", ", ");

                if (PoliceInvolved)
                    display = AddToken(display, "Police Involved", ", ");

                if (IsExecutiveSummaryOnly)
                    display = AddToken(display, "Is Executive Summary", ", ");

                if (!string.IsNullOrEmpty(PoliceInfo))
                    display = AddToken(display, "Police Details: " + PoliceInfo, ", ");

                if (GamingCommissionNotified)
                    display = AddToken(display, "Gaming Details", ", ");

                if (!string.IsNullOrEmpty(GamingCommissionInfo))
                    display = AddToken(display, "Gaming Commission Info: " + GamingCommissionInfo, ", ");

                if (ProactiveOnly)
                    display = AddToken(display, "Proactive Only", ", ");

                if (ReactiveOnly)
                    display = AddToken(display, "Reactive Only", ", ");

                return display;
            }
        }

        /// <summary>
        /// Default title used until a caller sets another.
        /// </summary>
        private string title = "Incidents";
        public string Title { get { return title; } set { title = value; } }
        public bool ForAutoRefresh { get; set; }
        public Guid SearchGuid { get; set; }
        #region ISearchCriteria Members

        public IDatabaseConnectionFactory Factory { get; set; }

        /// <summary>
        /// The SELECT and FROM part comes from Incident; GetWhereClause supplies the matching WHERE
        /// text.
        /// </summary>
        public string GetSQL()
        {
            return Incident.GetPropertiesSelectFrom();
        }

        /// <summary>
        /// Always returns an empty parameter set, since every filter value is already written into
        /// WhereClauseSQL.
        /// </summary>
        public string GetWhereClause(out Dictionary<string, object> parameters)
        {
            parameters = new Dictionary<string, object>();
            return WhereClauseSQL;
        }

        public string GetOptionsDisplay()
        {
            return OptionsDisplay;
        }

        /// <summary>
        /// Each row becomes a new Incident filled by SetProperties from the reader's current row.
        /// </summary>
        public ILoader GetObjectFromReader(DbDataReader reader)
        {
            Incident newIncident = new Incident();
            newIncident.SetProperties(reader);
            return newIncident;
        }

        /// <summary>
        /// Two nulls count as equal and one null as different; otherwise both arguments are cast to
        /// Incident and compared by IncidentGUID. An argument that is not an Incident throws on the
        /// cast and is reported as not equal.
        /// </summary>
        public bool IsEqual(object obj1, object obj2)
        {
            try
            {
                if (obj1 == null && obj2 == null)
                    return true;

                if (obj1 == null)
                    return false;

                if (obj2 == null)
                    return false;

                Incident iruleindex1 = (Incident)obj1;
                Incident iruleindex2 = (Incident)obj2;

                return iruleindex1.IncidentGUID.Equals(iruleindex2.IncidentGUID);
            }
            catch
            {
                return false;
            }
        }

        #endregion
    }
    #endregion
}
