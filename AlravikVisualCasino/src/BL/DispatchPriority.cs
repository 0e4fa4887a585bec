/*
 * Represents one dispatch priority record and maps it to the DispatchPrioritys table. Every column
 * in the select list has a Track field, and the trackers list drives change detection, the command
 * parameters and the insert and update text that Track builds. SetProperties loads a row shaped by
 * GetSelectList and decides IsNew from the key. The static query helpers build the select text
 * with or without disabled rows and look up a priority by name. The class also renders an HTML
 * summary and turns its RGB parts into a colour.
 */
using Renronia.Data;
using GalnoBex.Data;
using GalnoBex.Utils;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.Web;

namespace Alravik.VisualCasino.BL
{
    // A Priority of a Dispatch; i.e.
    // "High", "Urgent", "Low", "Routine", etc.

    public class DispatchPriority : ILoaderGuid, ILoader, ISelectQuery, ISaver, IDeleterGuid, IDeleter, ITrackChange, ILockable
    {
        /// <summary>
        /// Used by the insert and update builders; the select and delete text name the table
        /// directly.
        /// </summary>
        public const string TableName = "DispatchPrioritys";

        #region ILoaderGuid

        /// <summary>
        /// Fixed display label for this kind of record.
        /// </summary>
        public string Entity
        {
            get { return "Dispatch Priority"; }
        }

        /// <summary>
        /// Aliases DispatchPriorityGuid, so reads and writes through either name reach the same
        /// tracked key.
        /// </summary>
        public Guid RecordGuid
        {
            get
            {
                return DispatchPriorityGuid;
            }
            set
            {
                DispatchPriorityGuid = value;
            }
        }

        #endregion

        private Track<Guid> DispatchPriorityGuidTrack = new Track<Guid>("DispatchPriorityGuid", true, Guid.Empty, Guid.Empty);
        /// <summary>
        /// Filled from the computed CASE column and never added to trackers, so it has no effect on
        /// IsModified, SetParameters or the generated insert and update.
        /// </summary>
        private Track<String> EnabledTextTrack = new Track<String>("EnabledText", false, "", null);
        private Track<bool?> EnabledTrack = new Track<bool?>("Enabled", false, false, null);
        private Track<String> NameTrack = new Track<String>("Name", false, "", null);
        private Track<String> CodeTrack = new Track<String>("Code", false, "", null);
        private Track<int> RankTrack = new Track<int>("Rank", false, 0, Int32.MinValue);
        private Track<int> RedTrack = new Track<int>("Red", false, 0, Int32.MinValue);
        private Track<int> GreenTrack = new Track<int>("Green", false, 0, Int32.MinValue);
        private Track<int> BlueTrack = new Track<int>("Blue", false, 0, Int32.MinValue);
        /// <summary>
        /// Holds the trackers in the order the constructor adds them, which is also the order
        /// SetParameters visits them.
        /// </summary>
        private List<ITrack> trackers = new List<ITrack>();

        public DispatchPriority()
        {
            IsNew = true;
            trackers.Add(DispatchPriorityGuidTrack);
            trackers.Add(EnabledTrack);
            trackers.Add(NameTrack);
            trackers.Add(CodeTrack);
            trackers.Add(RankTrack);
            trackers.Add(RedTrack);
            trackers.Add(GreenTrack);
            trackers.Add(BlueTrack);
            // The colour parts are assigned through their tracked setters rather than left only at
            // the Track defaults.
            Red = 0;
            Blue = 0;
            Green = 0;
        }

        /// <summary>
        /// Returns a formatted description
        /// </summary>
        public override string ToString()
        {
            return Code + " - " + Name;
        }

        public String EnabledText
        {
            get { return EnabledTextTrack.Value; }
            set { EnabledTextTrack.Value = value; }
        }

        public Boolean Enabled
        {
            // Value.Value throws InvalidOperationException if the tracked value is null.
            get { return EnabledTrack.Value.Value; }
            set { EnabledTrack.Value = value; }
        }

        public String Name
        {
            get { return NameTrack.Value; }
            set { NameTrack.Value = value; }
        }

        public String Code
        {
            get { return CodeTrack.Value; }
            set { CodeTrack.Value = value; }
        }

        /// <summary>
        /// An optional relative order from highest to lowest.
        /// </summary>
        public int Rank
        {
            get { return RankTrack.Value; }
            set { RankTrack.Value = value; }
        }

        /// <summary>
        /// Red Value for color of priority in charts
        /// </summary>
        public int Red
        {
            get { return RedTrack.Value; }
            set { RedTrack.Value = value; }
        }

        /// <summary>
        /// Green Value for color of priority in charts
        /// </summary>
        public int Green
        {
            get { return GreenTrack.Value; }
            set { GreenTrack.Value = value; }
        }

        /// <summary>
        /// Blue Value for color of priority in charts
        /// </summary>
        public int Blue
        {
            get { return BlueTrack.Value; }
            set { BlueTrack.Value = value; }
        }

        public Color GetColor()
        {
            // The colour is fully opaque; Color.FromArgb throws ArgumentException if any part lies
            // outside 0 to 255.
            return Color.FromArgb(Red, Green, Blue);
        }

        public Guid DispatchPriorityGuid
        {
            get { return DispatchPriorityGuidTrack.Value; }
            set { DispatchPriorityGuidTrack.Value = value; }
        }

        public string RecordFieldName
        {
            // A fully qualified key column that callers can place in their own filters.
            get { return "DispatchPrioritys.DispatchPriorityGuid"; }
        }

        public static string GetSelectList()
        {
            return "DispatchPrioritys.DispatchPriorityGuid\r\n"
                    + ", DispatchPrioritys.Code\r\n"
                    + ", DispatchPrioritys.Name\r\n"
                    + ", DispatchPrioritys.Rank\r\n"
                    + ", DispatchPrioritys.Red\r\n"
                    + ", DispatchPrioritys.Green\r\n"
                    + ", DispatchPrioritys.Blue\r\n"
                    + ", DispatchPrioritys.Enabled\r\n"
                    + ", EnabledText = CASE WHEN DispatchPrioritys.Enabled = 1 THEN 'Yes' ELSE 'No' END\r\n";
        }

        /// <summary>
        /// With includeDisables 0, only enabled rows are kept, but a non-empty key is ORed in so
        /// that record loads even when disabled. With 1 and a key, only that record is returned;
        /// with 1 and no key, or any other value, no WHERE is added. For example, (0, null) ends in
        /// "WHERE enabled = 1" and (1, null) is the bare select.
        /// </summary>
        public static string GetSelectQuery(int includeDisables, Guid? dispatchPriorityGuid)
        {
            string qry = "SELECT " + GetSelectList() + " FROM DispatchPrioritys ";
            string whereRec = "";
            // An empty Guid counts as no key; the test compares the string forms.
            if (dispatchPriorityGuid.HasValue && dispatchPriorityGuid.ToString() != System.Guid.Empty.ToString())
            {
                // The key is written into the text as a quoted literal, not as a parameter.
                whereRec = whereRec + " DispatchPriorityGuid='" + dispatchPriorityGuid.ToString() + "'";
            }

            if (includeDisables == 0 && whereRec == "")
            {
                qry = qry + " WHERE enabled = 1";
            }
            else if (includeDisables == 0 && whereRec != "")
            {
                qry = qry + " WHERE enabled = 1 OR " + whereRec;
            }
            else if (includeDisables == 1 && whereRec != "")
            {
                qry = qry + " WHERE " + whereRec;
            }


            return qry;
        }

        public static string GetOrderBy()
        {
            // Rank sorts ascending; the select queries above carry no ORDER BY of their own.
            return "ORDER BY DispatchPrioritys.Rank\r\n";
        }

        public string SelectQuery
        {
            // All priorities, disabled ones included.
            get { return GetSelectQuery(1, null); }
        }

        public string SelectQueryWithOutDisables
        {
            // Enabled priorities only.
            get { return GetSelectQuery(0, null); }
        }

        public string SelectQueryWithGuidValueWithOutDisables(Guid dispatchPriorityGuid)
        {
            // Enabled priorities plus the given one, so a disabled priority that is already in use
            // can still be listed.
            return GetSelectQuery(0, dispatchPriorityGuid);
        }

        public void SetProperties(DbDataReader reader)
        {
            // Column names must match those produced by GetSelectList; InitValue is used for every
            // column.
            DispatchPriorityGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "DispatchPriorityGuid"));
            NameTrack.InitValue(ReaderUtils.ReadString(reader, "Name"));
            CodeTrack.InitValue(ReaderUtils.ReadString(reader, "Code"));
            EnabledTextTrack.InitValue(ReaderUtils.ReadString(reader, "EnabledText"));
            EnabledTrack.InitValue(ReaderUtils.ReadBoolean(reader, "Enabled"));
            RankTrack.InitValue(ReaderUtils.ReadInt(reader, "Rank"));
            RedTrack.InitValue(ReaderUtils.ReadInt(reader, "Red"));
            GreenTrack.InitValue(ReaderUtils.ReadInt(reader, "Green"));
            BlueTrack.InitValue(ReaderUtils.ReadInt(reader, "Blue"));
            // A row with an empty key is still treated as new.
            IsNew = DispatchPriorityGuid.Equals(Guid.Empty);
        }

        public bool IsNew { get; set; }

        public bool IsModified
        {
            get
            {
                // True as soon as any tracked column has changed; EnabledText is not examined.
                foreach (var tracker in trackers)
                {
                    if (tracker.IsChanged) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// A new record gets every tracker as a parameter. An existing one gets only its changed
        /// non-key trackers plus the key. For example, an existing priority with only Name changed
        /// gets DispatchPriorityGuid and Name.
        /// </summary>
        public void SetParameters(DbCommand command)
        {
            foreach (var tracker in trackers)
            {
                if (tracker.IsChanged || IsNew)
                {
                    if (!tracker.IsPrimary)
                    {
                        tracker.AddParameter(command);
                        continue;
                    }
                }
                if (tracker.IsPrimary)
                {
                    tracker.AddParameter(command);
                }
            }
        }

        public string InsertQuery
        {
            get
            {
                // Reading this property has a side effect: on a new record with an empty key it
                // assigns a fresh Guid, so the key exists once the insert text has been produced.
                if (IsNew)
                {
                    if (DispatchPriorityGuid.Equals(Guid.Empty))
                    {
                        DispatchPriorityGuid = Guid.NewGuid();
                    }
                }
                return Track.GetInsertQuery(TableName, trackers);
            }
        }

        public string UpdateQuery
        {
            get
            {
                // Unlike InsertQuery, this never assigns a key.
                return Track.GetUpdateQuery(TableName, trackers);
            }
        }

        public bool CanDelete(out string reason, DbConnection connection, DbTransaction trans)
        {
            // Deletion is always permitted, and the reason is left empty.
            reason = "";
            return true;
        }

        public string GetDeleteQuery(string guidParamName)
        {
            // The caller chooses the parameter name and must add a parameter under that same name.
            return "\r\nDELETE FROM DispatchPrioritys WHERE DispatchPriorityGuid = @" + guidParamName + "\r\n";
        }

        public string ToHtml(bool includeHtmlBodyTag)
        {
            // Code is HTML-encoded into the heading and the first table row, and Name into the
            // second; the labels around them are fixed text.
            string htmlContent = "";

            htmlContent += "<h1 style='font: 14pt arial;background-color: black; color: white;font-weight: bold;'>"
                            + HttpUtility.HtmlEncode(Code)
                            + "</h1>\r\n\r\n"
                            + @"                <h2 style='font: 14pt arial;font-weight: bold;border-bottom: 1px solid black;'>Lost and Found Details</h2>
                <table style='font: 12pt arial;width: 100%;'>
                    <tr>";
            htmlContent += "<td style='font-weight: bold;vertical-align: top;'>Found Date</td>\r\n"
                        + "                                <td>" + HttpUtility.HtmlEncode(Code) + "</td>"
                        ;
            htmlContent +=
                        @"
                    </tr>
                    <tr>
                        <td style='font-weight: bold;vertical-align: top;'>Description:</td>
                        <td>" + HttpUtility.HtmlEncode(Name) + @"</td>
                    </tr>                    
                </table>";

            // The optional wrapper adds html, head and body tags around the fragment.
            if (includeHtmlBodyTag)
            {
                htmlContent = @"<html>
                    <head>
                    </head>
                    <body>" + htmlContent + @"
                    </body>
                </html>";
            }

            return htmlContent;
        }

        public string ToHtml(DbConnection connection, DbTransaction trans, bool includeHtmlBodyTag)
        {
            // The connection and transaction are not used; the output equals the overload without
            // them.
            return ToHtml(includeHtmlBodyTag);
        }

        public bool Locked { get; set; }

        public string LockString
        {
            // The key's string form serves as the lock identifier.
            get { return DispatchPriorityGuid.ToString(); }
        }

        #region TypeFunctions

        /// <summary>
        /// The base query for (1, null) has no WHERE, so the name test is appended as a WHERE; the
        /// IndexOf check would instead append AND if a filter were present. A matching row,
        /// disabled or not, is returned, or null when none matches.
        /// </summary>
        public static DispatchPriority GetByName(DbConnection connection, DbTransaction trans, string name)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("typeName", name);
            string query = GetSelectQuery(1, null);
            if (query.IndexOf("WHERE") >= 0)
            {
                query = query + " AND Name = @typeName";
            }
            else
            {
                query = query + " WHERE Name = @typeName";
            }
            using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(
                connection, trans, query, parameters))
            {
                if (reader.Read())
                {
                    DispatchPriority ret = new DispatchPriority();
                    ret.SetProperties(reader);
                    return ret;
                }
                else
                {
                    return null;
                }
            }
        }

        #endregion

    }

    public class DispatchPriorityComparer : IComparer<DispatchPriority>
    {
        public int Compare(DispatchPriority x, DispatchPriority y)
        {
            // A null sorts after any non-null priority; otherwise the Code values decide the
            // order.
            if (x == null && y != null) return 1;
            if (y == null && x != null) return -1;
            return new NumericStringComparer().Compare(x.Code, y.Code);
        }
    }
}
