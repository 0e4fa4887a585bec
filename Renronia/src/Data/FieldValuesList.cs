/*
 * Collects column names paired with values already turned into SQL literal text, then joins them
 * into an INSERT or UPDATE statement. Each AddFieldValue overload, AddInt32N and AddNull creates a
 * nested DbObjectFieldValue, whose constructor calls the matching FormatFieldValue to render the
 * typed value as NULL, 1 or 0, invariant-culture number text, or a Toolkit.QuotedStr result. The
 * list keeps insertion order, and the SQL builders read the entries in that order. Fields must be
 * added before a statement is built, because each builder reads the entries as they are at that
 * moment.
 */
using System;
using System.Collections;
using System.Globalization;

namespace Renronia.Data
{
    [Serializable]
    [CLSCompliant(true)]
    public class FieldValuesList : ArrayList
    {
        /// <summary>
        /// Walks the list twice, first for column names and then for values, so the nth column
        /// always lines up with the nth value. The first flag puts ", " before every item except
        /// the first. Values are appended exactly as stored, with no further quoting here. Example:
        /// Age=5 then Active=true give "INSERT INTO T(Age, Active)" followed by a line break and
        /// "VALUES (5, 1)". An empty list gives "INSERT INTO T()" and "VALUES ()".
        /// </summary>
        public string GetInsertSql(string tableName)
        {
            string result = @"INSERT INTO " + tableName + "(";

            bool first = true;
            // Each element is cast to DbObjectFieldValue, so any other object put in through the
            // inherited ArrayList.Add makes this loop throw InvalidCastException.
            foreach (DbObjectFieldValue item in this) {
                if (first == false) {
                    result += ", ";
                } else {
                    first = false;
                }
                result += item.FieldName;
            }

            // The flag is reset so the value list gets the same separator pattern as the column
            // list.
            result += ")\r\nVALUES (";
            first = true;
            foreach (DbObjectFieldValue item in this) {
                if (first == false) {
                    result += ", ";
                } else {
                    first = false;
                }
                result += item.Value;
            }

            return result + ")";
        }


        /// <summary>
        /// Writes each entry as "column = value", separated by ", ", after SET, then appends
        /// rawWhereClause unchanged after WHERE. Example: Age=5 and a null bool? Active give
        /// "UPDATE T", "SET Age = 5, Active = NULL", then "WHERE " plus the clause, each on its own
        /// line. The caller's clause alone decides which rows change.
        /// </summary>
        public string GetUpdateSql(string tableName, string rawWhereClause)
        {
            string result = @"UPDATE " + tableName + "\r\nSET ";

            bool first = true;
            foreach (DbObjectFieldValue item in this) {
                if (first == false) {
                    result += ", ";
                } else {
                    first = false;
                }
                result = result + item.FieldName + " = " + item.Value;
            }

            return result + "\r\nWHERE " + rawWhereClause;
        }


        /// <summary>
        /// The core string overload. A null value becomes NULL, and other text is passed with
        /// maxLength to Toolkit.QuotedStr. The new entry is returned so the caller can still change
        /// its Value.
        /// </summary>
        public DbObjectFieldValue AddFieldValue(string fieldName, string value, int? maxLength)
        {
            DbObjectFieldValue dbv = new DbObjectFieldValue(fieldName, value, maxLength);
            this.Add(dbv);
            return dbv;
        }


        /// <summary>
        /// Same as the three-argument overload, with no length limit passed on.
        /// </summary>
        public DbObjectFieldValue AddFieldValue(string fieldName, string value)
        {
            return AddFieldValue(fieldName, value, null);
        }


        /// <summary>
        /// Guid.Empty is treated as "no value" and stored as NULL. Any other Guid is stored as
        /// quoted text from Guid.ToString().
        /// </summary>
        public DbObjectFieldValue AddFieldValue(string fieldName, Guid value)
        {
            DbObjectFieldValue dbv;

            if (value == Guid.Empty) {
                // The cast to Guid? only selects the nullable constructor, whose formatter returns
                // NULL when there is no value.
                dbv = new DbObjectFieldValue(fieldName, (Guid?) null);
            } else {
                dbv = new DbObjectFieldValue(fieldName, value);
            }

            this.Add(dbv);
            return dbv;
        }

        public DbObjectFieldValue AddFieldValue(string fieldName, bool value)
        {
            DbObjectFieldValue dbv;

            dbv = new DbObjectFieldValue(fieldName, value);

            Add(dbv);
            return dbv;
        }

        public DbObjectFieldValue AddFieldValue(string fieldName, int value)
        {
            DbObjectFieldValue dbv;

            dbv = new DbObjectFieldValue(fieldName, value);

            Add(dbv);
            return dbv;
        }


        /// <summary>
        /// DateTime.MinValue is treated as "no value" and stored as NULL. Any other date is stored
        /// as quoted text in the fixed pattern used by FormatFieldValue(DateTime).
        /// </summary>
        public DbObjectFieldValue AddFieldValue(string fieldName, DateTime value)
        {
            DbObjectFieldValue dbv;

            if (value == DateTime.MinValue) {
                dbv = new DbObjectFieldValue(fieldName, (DateTime?) null);
            } else {
                dbv = new DbObjectFieldValue(fieldName, value);
            }

            Add(dbv);
            return dbv;
        }
        

        public DbObjectFieldValue AddFieldValue(string fieldName, decimal value)
        {
            DbObjectFieldValue dbv;

            dbv = new DbObjectFieldValue(fieldName, value);

            Add(dbv);
            return dbv;
        }


        public DbObjectFieldValue AddFieldValue(string fieldName, long value)
        {
            DbObjectFieldValue dbv;

            dbv = new DbObjectFieldValue(fieldName, value);

            Add(dbv);
            return dbv;
        }


        /// <summary>
        /// Unlike AddFieldValue(string, int), zero is treated as "no value": 0 is stored as NULL
        /// and 7 as 7.
        /// </summary>
        public DbObjectFieldValue AddInt32N(string fieldName, int value)
        {
            DbObjectFieldValue dbv;

            if (value == 0) {
                dbv = new DbObjectFieldValue(fieldName, (int?) null);
            } else {
                dbv = new DbObjectFieldValue(fieldName, value);
            }

            Add(dbv);
            return dbv;
        }

        /// <summary>
        /// The int? cast only picks a constructor. The stored text is NULL whatever type the column
        /// has.
        /// </summary>
        public DbObjectFieldValue AddNull(string fieldName)
        {
            DbObjectFieldValue dbv = new DbObjectFieldValue(fieldName, (int?)null);

            Add(dbv);
            return dbv;
        }


        //
        // Nullable types
        //

        public DbObjectFieldValue AddFieldValue(string fieldName, decimal? value)
        {
            // Null becomes NULL. A value is written in invariant culture, so 1.50m becomes 1.50
            // with a dot whatever the thread culture, and the decimal's scale is kept.
            DbObjectFieldValue dbv = new DbObjectFieldValue(fieldName, value);

            Add(dbv);
            return dbv;
        }

        /// <summary>
        /// Only null becomes NULL here. Zero is written as 0, unlike AddInt32N.
        /// </summary>
        public DbObjectFieldValue AddFieldValue(string fieldName, int? value)
        {
            DbObjectFieldValue dbv = new DbObjectFieldValue(fieldName, value);

            Add(dbv);
            return dbv;
        }


        /// <summary>
        /// Only null becomes NULL here. DateTime.MinValue is written as a date, unlike the
        /// non-nullable overload.
        /// </summary>
        public DbObjectFieldValue AddFieldValue(string fieldName, DateTime? value)
        {
            DbObjectFieldValue dbv = new DbObjectFieldValue(fieldName, value);

            Add(dbv);
            return dbv;
        }


        public DbObjectFieldValue AddFieldValue(string fieldName, long? value)
        {
            DbObjectFieldValue dbv = new DbObjectFieldValue(fieldName, value);
            Add(dbv);
            return dbv;
        }


        /// <summary>
        /// Only null becomes NULL here. Guid.Empty is kept as a quoted all-zero Guid, unlike the
        /// non-nullable Guid overload.
        /// </summary>
        public DbObjectFieldValue AddFieldValue(string fieldName, Guid? value)
        {
            DbObjectFieldValue dbv = new DbObjectFieldValue(fieldName, value);

            Add(dbv);
            return dbv;
        }


        public DbObjectFieldValue AddFieldValue(string fieldName, bool? value)
        {
            DbObjectFieldValue dbv = new DbObjectFieldValue(fieldName, value);
            Add(dbv);
            return dbv;
        }

        /// <summary>
        /// Floating-point values are written with invariant culture, so the decimal separator is
        /// always a dot.
        /// </summary>
        public DbObjectFieldValue AddFieldValue(string fieldName, float value)
        {
            DbObjectFieldValue dbv = new DbObjectFieldValue(fieldName, value);
            Add(dbv);
            return dbv;
        }
        public DbObjectFieldValue AddFieldValue(string fieldName, float? value)
        {
            DbObjectFieldValue dbv = new DbObjectFieldValue(fieldName, value);
            Add(dbv);
            return dbv;
        }
        public DbObjectFieldValue AddFieldValue(string fieldName, double value)
        {
            DbObjectFieldValue dbv = new DbObjectFieldValue(fieldName, value);
            Add(dbv);
            return dbv;
        }
        public DbObjectFieldValue AddFieldValue(string fieldName, double? value)
        {
            DbObjectFieldValue dbv = new DbObjectFieldValue(fieldName, value);
            Add(dbv);
            return dbv;
        }

        //
        // DbObjectFieldValue class
        //

        [CLSCompliant(true)]
        public class DbObjectFieldValue
        {
            /// <summary>
            /// Column name, which the builders place into the SQL text exactly as given.
            /// </summary>
            string fieldName;
            /// <summary>
            /// Holds the finished SQL literal text, not the original typed value.
            /// </summary>
            string value;

            /// <summary>
            /// Both setters allow changes after construction. GetInsertSql and GetUpdateSql use
            /// whatever text is present when they run.
            /// </summary>
            public string FieldName { get { return fieldName; } set { fieldName = value; } }
            public string Value { get { return this.value; } set { this.value = value; } }
            
            /// <summary>
            /// Leaves both fields null. String concatenation treats null as empty text, so such an
            /// entry adds nothing visible where its name or value would appear.
            /// </summary>
            public DbObjectFieldValue() : base() { }

            public DbObjectFieldValue(string fieldName, Guid value) : this()
            {
                FieldName = fieldName;
                Value = FormatFieldValue(value);
            }

            public DbObjectFieldValue(string fieldName, bool value) : this()
            {
                FieldName = fieldName;
                Value = FormatFieldValue(value);
            }

            public DbObjectFieldValue(string fieldName, int value) : this()
            {
                FieldName = fieldName;
                Value = FormatFieldValue(value);
            }

            public DbObjectFieldValue(string fieldName, decimal value) : this() 
            {
                FieldName = fieldName;
                Value = FormatFieldValue(value);
            }

            /// <summary>
            /// maxLength goes unchanged to Toolkit.QuotedStr. Null means no limit is passed.
            /// </summary>
            public DbObjectFieldValue(string fieldName, string value, int? maxLength) : this()
            {
                FieldName = fieldName;
                Value = FormatFieldValue(value, maxLength);
            }
            
            public DbObjectFieldValue(string fieldName, DateTime value) : this()
            {
                FieldName = fieldName;
                Value = FormatFieldValue(value);
            }


            public DbObjectFieldValue(string fieldName, long value) : this()
            {
                FieldName = fieldName;
                Value = FormatFieldValue(value);
            }             

            public DbObjectFieldValue(string fieldName, float value) : this()
            {
                FieldName = fieldName;
                Value = FormatFieldValue(value);
            }

            public DbObjectFieldValue(string fieldName, double value) : this()
            {
                FieldName = fieldName;
                Value = FormatFieldValue(value);
            }

            public DbObjectFieldValue(string fieldName, Guid? value) : this()
            {
                FieldName = fieldName;
                Value = FormatFieldValue(value);
            }

            public DbObjectFieldValue(string fieldName, bool? value) : this()
            {
                FieldName = fieldName;
                Value = FormatFieldValue(value);
            }

            public DbObjectFieldValue(string fieldName, int? value) : this()
            {
                FieldName = fieldName;
                Value = FormatFieldValue(value);
            }

            public DbObjectFieldValue(string fieldName, DateTime? value) : this()
            {
                FieldName = fieldName;
                Value = FormatFieldValue(value);
            }

            public DbObjectFieldValue(string fieldName, decimal? value) : this()
            {
                FieldName = fieldName;
                Value = FormatFieldValue(value);
            }

            public DbObjectFieldValue(string fieldName, long? value) : this()
            {
                FieldName = fieldName;
                Value = FormatFieldValue(value);
            }

            public DbObjectFieldValue(string fieldName, float? value) : this()
            {
                FieldName = fieldName;
                Value = FormatFieldValue(value);
            }

            public DbObjectFieldValue(string fieldName, double? value) : this()
            {
                FieldName = fieldName;
                Value = FormatFieldValue(value);
            }

            /// <summary>
            /// Only this overload forwards a length to Toolkit.QuotedStr. The other quoted types
            /// use its single-argument form.
            /// </summary>
            public string FormatFieldValue(string value, int? maxLength)
            {
                if (value == null) {
                    return "NULL";
                } else {
                    return Toolkit.QuotedStr(value, maxLength);
                }
            }

            /// <summary>
            /// Guid.ToString() uses the default format: 32 hex digits in hyphen-separated groups,
            /// quoted afterwards.
            /// </summary>
            public string FormatFieldValue(Guid value)
            {
                return Toolkit.QuotedStr(value.ToString());
            }

            public string FormatFieldValue(Guid? value)
            {
                if (value.HasValue == false) {
                    return "NULL";
                } else {
                    return Toolkit.QuotedStr(value.Value.ToString());
                }
            }

            /// <summary>
            /// Booleans become the digits 1 and 0, not the words true and false.
            /// </summary>
            public string FormatFieldValue(bool value)
            {
                return value ? "1" : "0";
            }

            public string FormatFieldValue(bool? value)
            {
                if (value.HasValue == false) {
                    return "NULL";
                } else {
                    return value.Value ? "1" : "0";
                }
            }

            /// <summary>
            /// Invariant culture means no group separators and a plain leading minus sign.
            /// </summary>
            public string FormatFieldValue(int value)
            {
                return value.ToString(CultureInfo.InvariantCulture);
            }

            public string FormatFieldValue(int? value)
            {
                if (value.HasValue == false) {
                    return "NULL";
                } else {
                    return value.Value.ToString();
                }
            }


            /// <summary>
            /// The pattern gives year, month and day with no separators, a space, then 24-hour time
            /// with milliseconds. The colons are quoted in the pattern, so a culture's time
            /// separator cannot replace them.
            /// </summary>
            public string FormatFieldValue(DateTime value)
            {
                return Toolkit.QuotedStr(value.ToString("yyyyMMdd HH':'mm':'ss.fff", CultureInfo.InvariantCulture));
            }


            public string FormatFieldValue(DateTime? value)
            {
                if (value.HasValue == false) {
                    return "NULL";
                } else {
                    return Toolkit.QuotedStr(value.Value.ToString("yyyyMMdd HH':'mm':'ss.fff", CultureInfo.InvariantCulture));
                }
            }

            /// <summary>
            /// Invariant culture gives a dot as the decimal separator, and the value's scale is
            /// kept, so 2.500m becomes 2.500.
            /// </summary>
            public string FormatFieldValue(decimal value)
            {
                return value.ToString(CultureInfo.InvariantCulture);
            }

            public string FormatFieldValue(decimal? value)
            {
                if (value.HasValue == false) {
                    return "NULL";
                } else {
                    return value.Value.ToString(CultureInfo.InvariantCulture);
                }
            }

            public string FormatFieldValue(long value)
            {
                return value.ToString(CultureInfo.InvariantCulture);
            }

            public string FormatFieldValue(long? value)
            {
                if (value.HasValue == false) {
                    return "NULL";
                } else {
                    return value.Value.ToString();
                }
            }
            /// <summary>
            /// Invariant culture keeps the decimal separator a dot. Very large or small values may
            /// come out in exponent form such as 1E+20.
            /// </summary>
            public string FormatFieldValue(float value)
            {
                return value.ToString(CultureInfo.InvariantCulture);
            }
            public string FormatFieldValue(float? value)
            {
                if (value.HasValue == false) {
                    return "NULL";
                } else {
                    return value.Value.ToString(CultureInfo.InvariantCulture);
                }
            }
            public string FormatFieldValue(double value)
            {
                return value.ToString(CultureInfo.InvariantCulture);
            }
            public string FormatFieldValue(double? value)
            {
                if (value.HasValue == false) {
                    return "NULL";
                } else {
                    return value.Value.ToString(CultureInfo.InvariantCulture);
                }
            }
        }
    }
}
