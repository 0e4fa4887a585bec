/*
 * Maps the Shifts table to a change-tracked entity, builds its SQL, fills a combo box with shifts
 * and tests whether a time of day falls inside a shift. Each column is held in a Track object, and
 * the constructor registers all of them in one list. SetProperties, IsModified, SetParameters and
 * the insert and update queries all walk that list. A loaded record is new only when its guid is
 * empty. InsertQuery assigns a guid to a new record, so it should be read before SetParameters
 * adds the guid parameter.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Windows.Forms;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL

{
    public class Shift : ILoader, ISelectQuery, ILoaderGuid, ISaver, IDeleterGuid, IDeleter, ITrackChange
    {
        public const string ShiftGuidPropertyName = "ShiftGuid";
        public const string ShiftNamePropertyName = "ShiftName";
        public const string StartTimePropertyName = "StartTime";
        public const string EndTimePropertyName = "EndTime";
        public const string IsActivePropertyName = "IsActive";

        Track<Guid> ShiftGuidTrack = new Track<Guid>(ShiftGuidPropertyName, true, Guid.Empty, Guid.Empty);
        public Guid ShiftGuid
        {
            get { return ShiftGuidTrack.Value; }
            set { ShiftGuidTrack.Value = value; }
        }

        Track<string> ShiftNameTrack = new Track<string>(ShiftNamePropertyName, false, string.Empty, string.Empty);
        public string ShiftName
        {
            get { return ShiftNameTrack.Value; }
            set { ShiftNameTrack.Value = value; }
        }

        /// <summary>
        /// Holds the start as a fixed date plus a time of day, so only the clock time matters when
        /// comparing.
        /// </summary>
        Track<DateTime> StartTimeTrack = new Track<DateTime>(StartTimePropertyName, false, new DateTime(1978,5,6), DateTime.MinValue);
        public DateTime StartTime
        {
            get { return StartTimeTrack.Value; }
            set { 
                // Replaces the date part with the same fixed date and drops seconds, so a value of
                // 09:15:42 on any day is stored as 09:15:00 on that date.
                StartTimeTrack.Value = new DateTime(1978,5,6,value.Hour,value.Minute,0); 
            }
        }

        Track<DateTime> EndTimeTrack = new Track<DateTime>(EndTimePropertyName, false, new DateTime(1978, 5, 6), DateTime.MinValue);
        public DateTime EndTime
        {
            get { return EndTimeTrack.Value; }
            // Normalised the same way as StartTime, so both times share one date and compare by
            // time alone.
            set { EndTimeTrack.Value = new DateTime(1978,5,6, value.Hour, value.Minute,0); }
        }

        Track<bool> IsActiveTrack = new Track<bool>(IsActivePropertyName, false, true);
        public bool IsActive
        {
            get { return IsActiveTrack.Value; }
            set { IsActiveTrack.Value = value; }
        }

        /// <summary>
        /// Lists every Track in one order, which the tracking, parameter and query code iterates in
        /// turn.
        /// </summary>
        List<ITrack> trackers = new List<ITrack>();

        public Shift()
        {
            // Marks a fresh object as new until SetProperties reads a non-empty guid from the
            // database.
            IsNew = true;

            trackers.Add(ShiftGuidTrack);
            trackers.Add(ShiftNameTrack);
            trackers.Add(StartTimeTrack);
            trackers.Add(EndTimeTrack);
            trackers.Add(IsActiveTrack);
        }


        public string RecordFieldName { get { return "Shifts." + ShiftGuidPropertyName; } }

        public static string GetSelectList()
        {
            return
     "Shifts." + ShiftGuidPropertyName
+ "\r\n, Shifts." + ShiftNamePropertyName
+ "\r\n, Shifts." + StartTimePropertyName
+ "\r\n, Shifts." + EndTimePropertyName
+ "\r\n, Shifts." + IsActivePropertyName
+ "\r\n";

        }

        public static string GetSelectQuery()
        {
            return "SELECT " + GetSelectList() + "\r\nFROM Shifts\r\n";
        }

        public string SelectQuery { get { return GetSelectQuery(); } }

        public void SetProperties(DbDataReader reader)
        {
            ShiftGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, ShiftGuidPropertyName));
            ShiftNameTrack.InitValue(ReaderUtils.ReadString(reader, ShiftNamePropertyName));
            StartTimeTrack.InitValue(ReaderUtils.ReadDateTime(reader, StartTimePropertyName));
            EndTimeTrack.InitValue(ReaderUtils.ReadDateTime(reader, EndTimePropertyName));
            IsActiveTrack.InitValue(ReaderUtils.ReadLogicalInt(reader, IsActivePropertyName));

            // A row whose guid reads as empty is still treated as new, so saving it takes the
            // insert path.
            IsNew = (ShiftGuid == Guid.Empty);
        }

        public Boolean IsNew { get; set; }
        public Boolean IsModified
        {
            get
            {
                // A new record always counts as modified, even when no tracked value has changed.
                if (IsNew)
                {
                    return true;
                }
                else
                {
                    foreach (var tracker in trackers)
                    {
                        if (tracker.IsChanged)
                        {
                            return true;
                        }
                    }
                    return false;
                }

            }
        }

        public void SetParameters(DbCommand command)
        {
            foreach (var tracker in trackers)
            {
                // Non-primary columns become parameters only when they changed or the record is
                // new, so an update sends only changed fields.
                if (tracker.IsChanged || IsNew)
                {
                    if (!tracker.IsPrimary)
                    {
                        tracker.AddParameter(command);
                        continue;
                    }
                }
                // The primary key is added in every case because the update and delete statements
                // need it to find the row.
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
                if (IsNew)
                {
                    // Reading this property gives a new record a guid the first time. Later reads
                    // keep that guid because it is no longer empty.
                    if (ShiftGuid == Guid.Empty)
                    {
                        ShiftGuid = Guid.NewGuid();
                    }
                }
                return Track.GetInsertQuery(TableName, trackers);
            }
        }

        public string UpdateQuery
        {
            get
            {
                return Track.GetUpdateQuery(TableName, trackers);
            }
        }

        public bool CanDelete(out string reason, DbConnection connection, DbTransaction trans)
        {
            reason = "";
            return true;
        }

        public string GetDeleteQuery(string guidParamName)
        {
            // The caller passes the parameter name, so the guid value must be bound under that
            // same name.
            return "\r\nDELETE FROM Shifts WHERE ShiftGuid = @" + guidParamName;
        }

        public Guid RecordGuid
        {
            get
            {
                return ShiftGuid;
            }
            set
            {
                ShiftGuid = value;
            }
        }

        public static void InitShiftComboBox(DbConnection connection, ComboBox cb, bool ActiveOnly, Guid forceIncludeShiftGUID, bool includeEmpty)
        {
            cb.DisplayMember = Shift.ShiftNamePropertyName;
            cb.ValueMember = Shift.ShiftGuidPropertyName;

            string where = "";

            Dictionary<string, object> parameters = new Dictionary<string, object>();

            if (ActiveOnly)
            {
                where = "WHERE Shifts.IsActive <> 0 OR Shifts.ShiftGuid = @ShiftGuid";
                parameters.Add("ShiftGuid", forceIncludeShiftGUID);
            }

            // With ActiveOnly false the where string is empty and every shift is loaded.
            var shifts = LoadableExtensions.GetList<Shift>(connection, null, where, parameters);
            if (includeEmpty)
            {
                // The blank entry has an empty guid and an empty name, so selecting it means no
                // shift.
                shifts.Insert(0, new Shift() { });
            }

            cb.DataSource = shifts;
        }


        public static string TableName = "Shifts";

        public bool IsTimeInShift(DateTime time)
        {
            var sTime = StartTime.TimeOfDay;
            var eTime = EndTime.TimeOfDay;

            var timeToSee = time.TimeOfDay;

            // An end earlier than the start means the shift runs past midnight. For 22:00 to
            // 06:00, 23:00 and 05:00 fall inside and 12:00 does not.
            if (eTime < sTime)
            {
                // Shift causes a crossover
                return ((sTime <= timeToSee) || (eTime > timeToSee));
            }
            else
            {
                // The start is inclusive and the end exclusive. For 08:00 to 16:00, 16:00 is
                // outside. When start equals end, no time is ever inside.
                return ((sTime <= timeToSee) && (eTime > timeToSee));
            }
        }
    }

    /// <summary>
    /// Builds the WHERE and ORDER BY tail of a shift query from the chosen filters.
    /// </summary>
    public class ShiftSearchCriteria
    {
        public bool ActiveOnly = false;

        public string WhereClauseSQL
        {
            get
            {
                string where = string.Empty;

                if (ActiveOnly)
                {
                    where = Renronia.Toolkit.AddToken(where, Shift.TableName + "." + Shift.IsActivePropertyName + " <> 0", " AND ");
                }


                // WHERE is added only when a filter applied. The ORDER BY by start time is always
                // appended, so with no filter the result is just " ORDER BY Shifts.StartTime".
                if (!string.IsNullOrEmpty(where))
                {
                    where = "WHERE " + where;
                }
                where += " ORDER BY " + Shift.TableName + "." + Shift.StartTimePropertyName;
                return where;
            }
        }
    }
}
