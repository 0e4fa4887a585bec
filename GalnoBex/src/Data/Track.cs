/*
 * Tracks column values for change detection and turns a list of them into SQL. Each Track<T> keeps
 * a field name, a primary-key flag, the current value, the value it was loaded with, and a null-if
 * sentinel; setting Value marks the track changed. The static Track class walks a tracker list to
 * build INSERT statements over every column. It also builds UPDATE statements that SET only
 * changed non-primary columns and filter on primary ones. Both use @FieldName parameters, which
 * AddParameter fills.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;


namespace GalnoBex.Data
{
    public static class Track
    {
        /// <summary>
        /// Lists every tracker in list order, changed or not: RowGuid and Entity give "RowGuid,
        /// Entity".
        /// </summary>
        public static string GetInsertFieldList(List<ITrack> trackers)
        {
            string fields = "";
            string comma = "";

            foreach (ITrack track in trackers)
            {
                fields += comma + track.FieldName;
                comma = ", ";
            }

            return fields;
        }

        public static string GetInsertValueParamList(List<ITrack> trackers)
        {
            string paramList = "";
            string comma = "";

            foreach (ITrack track in trackers)
            {
                paramList += comma + "@" + track.FieldName;
                comma = ", ";
            }

            return paramList;
        }

        public static string GetUpdateParamList(List<ITrack> trackers, out string where)
        {
            where = "";
            string whereProceed = "WHERE ";
            string updateList = "";
            string comma = "";

            foreach (ITrack track in trackers)
            {
                if (track.IsChanged && !track.IsPrimary)
                {
                    updateList += comma + track.FieldName + "= @" + track.FieldName;
                    comma = ", ";
                }
                else if (track.IsPrimary)
                {
                    where += whereProceed + track.FieldName + "= @" + track.FieldName;
                    whereProceed = " AND ";
                }
            }
            return updateList;
        }

        public static string GetInsertQuery(string tableName, List<ITrack> trackers)
        {
            string fieldList = GetInsertFieldList(trackers);
            string valueList = GetInsertValueParamList(trackers);
            // Empty only when the tracker list itself is empty.
            if (string.IsNullOrEmpty(valueList))
            {
                throw new ArgumentException("Invalid tracker list.  No values found to insert");
            }

            string query = "INSERT INTO " + tableName + @"
(" + fieldList + @")
VALUES (" + valueList + ")";

            return query;
        }

        /// <summary>
        /// Uses the same test as the SET list in GetUpdateParamList, so it is true exactly when
        /// GetUpdateQuery has columns to set.
        /// </summary>
        public static bool HasUpdateValues(List<ITrack> trackers)
        {
            foreach (ITrack track in trackers)
            {
                if (track.IsChanged && !track.IsPrimary)
                    return true;
            }

            return false;
        }

        public static string GetUpdateQuery(string tableName, List<ITrack> trackers)
        {
            string where;
            string valueList = GetUpdateParamList(trackers, out where);
            if (string.IsNullOrEmpty(where))
            {
                throw new ArgumentException("Invalid tracker list.  No Primary items found to create where");
            }

            if (string.IsNullOrEmpty(valueList))
            {
                // Comment-only marker meaning there is nothing to update; the primary-key check
                // above throws before this point is reached.
                return "--~EmptyQuery~";
            }

            string query = "UPDATE " + tableName + @"
SET " + valueList + @"
" + where;

            return query;
        }


    }

    /// <summary>
    /// Change-tracked value for one database column.
    /// </summary>
    public class Track<T> : ITrack, IAuditValue
    {
        T value;
        public bool IsChanged { get; private set; }
        public bool IsPrimary { get; set; }
        public string FieldName { get; set; }

        public void ResetInit()
        {
            // Makes the current value the new baseline, so IsChanged clears and AuditOldValue
            // reports this value from then on.
            this.InitialValue = this.value;
            this.IsChanged = false;
        }

        public event EventHandler ValueChanged;
        private void DoValueChanged()
        {
            if (ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);
        }

        public T InitialValue { get; set; }
        public T NullIfValue { get; set; }
        public T Value
        {
            get { return this.value; }
            set
            {
                // Only a real difference marks a change: null to null, or a value that Equals the
                // current one, leaves IsChanged alone. Returning to InitialValue does not clear
                // the flag, so "a" to "b" and back to "a" still counts as changed.
                bool isDifferent = false;
                if (this.value == null && value != null)
                    isDifferent = true;
                else if (this.value != null && !this.value.Equals(value))
                    isDifferent = true;

                if (isDifferent)
                {
                    this.value = value;
                    this.IsChanged = true;
                    DoValueChanged();
                }
            }
        }

        public T ActualValue
        {
            get
            {
                // For a non-nullable value type this test is always false, so the sentinel is
                // always compared.
                if (NullIfValue == null) return value;
                T nullif = NullIfValue;
                // A value equal to the sentinel reads as default(T).
                if (nullif.Equals(value))
                {
                    nullif = default(T);
                    return nullif;
                }
                return value;
            }
        }

        public object ActualValueObj
        {
            get
            {
                if (NullIfValue == null) return value;
                // Sentinel values become null here, and AddParameter sends them to the database as
                // NULL; a Guid track created with Guid.Empty as its unchanged value sends NULL for
                // Guid.Empty.
                if (NullIfValue.Equals(value)) return null;
                return value;
            }
        }

        public Track(string fieldName, bool isPrimary, T value, T unchanged)
        {
            this.InitValue(fieldName, isPrimary, value, unchanged);
        }

        /// <summary>
        /// Uses default(T) as the sentinel: for Track&lt;int&gt; a value of 0 is then sent as NULL,
        /// while for strings only null itself is.
        /// </summary>
        public Track(string fieldName, bool isPrimary = false, T initialValue = default)
        {
            this.InitValue(fieldName, isPrimary, initialValue, default(T));
        }

        /// <summary>
        /// Reloads a value as unchanged and keeps the current sentinel, as TagDisplay.SetProperties
        /// does after a read.
        /// </summary>
        public void InitValue(T initialValue)
        {
            this.InitValue(initialValue, this.NullIfValue);
        }

        public void InitValue(DbDataReader reader)
        {
            // Reads the column named FieldName, passing default(T) to ReaderUtils.ReadValue.
            this.InitValue(ReaderUtils.ReadValue<T>(reader, FieldName, default(T)));
        }

        public void InitValue(T initialValue, T nullIfValue)
        {
            this.InitialValue = initialValue;
            this.value = initialValue;
            this.IsChanged = false;
            this.NullIfValue = nullIfValue;
            // Raised even though IsChanged was just cleared, so listeners are also told about
            // reloads.
            DoValueChanged();
        }


        public void InitValue(string fieldName, bool isPrimary, T initialValue, T nullIfValue)
        {
            this.FieldName = fieldName;
            this.IsPrimary = isPrimary;
            this.InitialValue = initialValue;
            this.value = initialValue;
            this.IsChanged = false;
            this.InitValue(initialValue, nullIfValue);
            DoValueChanged();
        }

        public void InitValue(string fieldName, bool isPrimary, T initialValue)
        {
            // Keeps the current sentinel instead of resetting it.
            this.InitValue(fieldName, isPrimary, initialValue, this.NullIfValue);
        }


        public void AddParameter(DbCommand command)
        {
            ConnectionUtils.AddParameter(command, FieldName, this.ActualValueObj);
        }

        public string AuditNewValue
        {
            get
            {
                // Reports the value as it would be saved, so a sentinel value shows as default(T)
                // and a null reference shows as an empty string.
                if (this.ActualValue == null) return "";
                return this.ActualValue.ToString();
            }
        }

        public string AuditOldValue
        {
            get
            {
                // Uses InitialValue directly, without the sentinel mapping that is applied to the
                // new value.
                if (this.InitialValue == null) return "";
                return this.InitialValue.ToString();
            }
        }

        public Guid TagGuid
        {
            get
            {
                // Non-Guid tracks, and Guid tracks holding their sentinel, give Guid.Empty.
                if (typeof(T) == typeof(System.Guid))
                {
                    if (this.ActualValueObj != null)
                    {
                        return (Guid)this.ActualValueObj;
                    }
                    else
                    {
                        return System.Guid.Empty;
                    }
                }
                else
                {
                    return Guid.Empty;
                }
            }
        }

        public string TagValue
        {
            get
            {
                return ((IAuditValue)this).AuditNewValue;
            }
        }

    }
}
