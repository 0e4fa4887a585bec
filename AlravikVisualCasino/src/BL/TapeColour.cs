/*
 * Manages tape colours, each with a name and an active flag and keyed by TapeColourGUID.
 * FetchTapeColourList loads colours through a stored procedure that takes an active-only switch
 * and one GUID to include, and InitTapeColourComboBox binds that list to a WinForms ComboBox.
 * IsDuplicate and CanDelete check a name or a deletion against the database, and GenerateNew
 * creates and saves a colour named "New Tape Color" plus the next number after the highest
 * existing suffix. Unlike the incident classes, the SELECT text here reads the TapeColours table
 * directly.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data; // CommandType, etc.
using System;
using Renronia;
using Renronia.Data; // ADOHelper classes
using System.Windows.Forms;
using System.Linq.Expressions;

namespace Alravik.VisualCasino.BL {
    public class TapeColour : DbObject {
        public const int FLEN_TapeColourName = 50;

        private string tapeColourName;

        private bool isActive;

        public TapeColour() : 
                base() {
            this.TableName = "TapeColours";
            this.RecordIDFieldName = "TapeColourGUID";
        }

        public Guid TapeColourGUID {
            get {
                return RecordID;
            }
            set {
                RecordID = value;
            }
        }

        public string TapeColourName {
            get {
                return tapeColourName;
            }
            set {
                tapeColourName = value;
            }
        }

        public bool IsActive {
            get {
                return isActive;
            }
            set {
                isActive = value;
            }
        }

        public override void SetPropertiesWithReader(DbDataReader reader) {
            base.SetPropertiesWithReader(reader);
            this.TapeColourName = SQLUtils.ReadString(reader, "TapeColourName");
            this.IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
        }

        /// <summary>
        /// A new colour starts active with an empty name.
        /// </summary>
        public override void Clear() {
            base.Clear();
            this.TapeColourName = "";
            this.IsActive = true;
        }

        /// <summary>
        /// Instance form of the static CanDelete, using this object's RecordID and the given
        /// transaction.
        /// </summary>
        public override bool CanDelete(DbConnection connection, DbTransaction transaction, out string noDeleteReason) {
            return CanDelete(connection, transaction, this.RecordID, out noDeleteReason);
        }

        public static string GetPropertiesSelectFrom(int? maxResults) {
            return GetPropertiesSelect(maxResults) + "\n" +
                GetPropertiesFrom();
        }

        public static string GetPropertiesSelect(int? maxResults) {
            string sSql;
            if (maxResults.HasValue)
                sSql = "SELECT TOP " + maxResults.Value.ToString();
            else
                sSql = "SELECT";
            sSql += @" TapeColours.*
";
            return sSql;
        }

        /// <summary>
        /// No alias is needed because the table name already matches the TapeColours.* prefix;
        /// IsDuplicate appends its WHERE clause after this text.
        /// </summary>
        public static string GetPropertiesFrom() {
            return @"FROM TapeColours
";
        }

        /// <summary>
        /// Passes both filter arguments to the FetchTapeColours procedure, which decides which rows
        /// they select; rows come back in the reader's order, and the list is empty when none
        /// match.
        /// </summary>
        public static List<TapeColour> FetchTapeColourList(DbConnection connection, DbTransaction tx, bool activeOnly, Guid forceIncludeTapeColourGUID) {
            List<TapeColour> objects = new List<TapeColour>();
            using (DbCommand command = connection.CreateCommand()) {
                command.Transaction = tx;
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "FetchTapeColours";
                SQLUtils.AddParameter(command, "@ActiveOnly", activeOnly);
                SQLUtils.AddParameter(command, "@ForceIncludeTapeColourGUID", forceIncludeTapeColourGUID);
                using (DbDataReader reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        TapeColour theObject = new TapeColour();
                        theObject.SetPropertiesWithReader(reader);
                        objects.Add(theObject);
                    }
                }
            }
            return objects;
        }

        /// <summary>
        /// DisplayMember and ValueMember name TapeColour properties, so the box shows
        /// TapeColourName and its SelectedValue is the TapeColourGUID. The list is fetched with no
        /// transaction and replaces any existing DataSource.
        /// </summary>
        public static void InitTapeColourComboBox(DbConnection connection, ComboBox cb, bool ActiveOnly, Guid forceIncludeTapeColourGUID) {
            cb.DisplayMember = "TapeColourName";
            cb.ValueMember = "TapeColourGUID";
            List<TapeColour> objects = FetchTapeColourList(connection, null, ActiveOnly, forceIncludeTapeColourGUID);
            cb.DataSource = objects;
        }

        /// <summary>
        /// Runs CanDeleteTapeColour within the given transaction and takes its first row as the
        /// answer and reason; it throws when the procedure returns no row.
        /// </summary>
        public static bool CanDelete(DbConnection connection, DbTransaction trans, Guid TapeColourGuid, out string noDeleteReason) {
            using (DbDataReader reader = ADOHelper.ExecuteReader(connection, trans, "EXECUTE dbo.CanDeleteTapeColour @TapeColourGUID = " + Toolkit.GuidToQuotedStr(TapeColourGuid))) {
                if (reader.Read()) {
                    noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                    return SQLUtils.ReadLogicalInt(reader, "CanDelete");
                }
                else {
                    throw new Exception("No rows returned from CanDeleteTapeColour stored procedure");
                }
            }
        }

        /// <summary>
        /// Looks for another colour with the same trimmed name; the WHERE clause excludes the row
        /// whose GUID is typeGuid, so a colour is not a duplicate of its own saved name. For
        /// example, renaming colour A to " Red " finds colour B named "Red" and returns true, while
        /// passing A's own GUID when only A is named "Red" returns false. A null name throws on
        /// Trim.
        /// </summary>
        public static bool IsDuplicate(DbConnection connection, DbTransaction trans, string name, Guid typeGuid) {
            using (DbCommand command = connection.CreateCommand()) {
                command.Transaction = trans;
                command.CommandText = TapeColour.GetPropertiesSelectFrom(null) + @"
WHERE TapeColours.TapeColourName = " + SQLUtils.ToQuotedString(name.Trim()) + @"
AND TapeColours.TapeColourGuid <> " + SQLUtils.ToQuotedString(typeGuid);
                using (DbDataReader odr = command.ExecuteReader()) {
                    return odr.Read(); //Returns true if record exists
                }
            }
        }

        public static TapeColour GenerateNew(DbConnection connection, DbTransaction trans) {
            string DefaultName = "New Tape Color";
            // "New Tape Color" has 14 characters, so InitialId is 15; SUBSTRING counts from 1, so
            // it starts at the space before the number, which the Trim below removes.
            int InitialId = DefaultName.Length + 1; //Use after TapeColour Name
            int nextNumber = 1; //if there isn't a New Tape Color found, start with 1

            using (DbCommand command = connection.CreateCommand()) {
                command.Transaction = trans;
                // Sorting by length first puts longer suffixes ahead, so "New Tape Color 10" (17
                // characters) beats "New Tape Color 9" (16 characters) even though "9" sorts after
                // "10" as text; among names of equal length the suffix decides. At most 10 suffix
                // characters are taken.
                command.CommandText = "SELECT Top 1 SUBSTRING(TapeColourName, " + InitialId.ToString() + ", 10) AS TypeNumber" + @"
FROM TapeColours
WHERE TapeColourName LIKE " + SQLUtils.ToQuotedString(DefaultName + "%") + @"
ORDER BY LEN(TapeColourName) DESC, 
SUBSTRING(TapeColourName, " + InitialId.ToString() + ", 10) DESC";

                using (DbDataReader r = command.ExecuteReader()) {
                    if (r.Read()) {
                        string lastNumber = SQLUtils.ReadString(r, "TypeNumber").Trim();

                        // For suffix "10", TryParse gives 10 and the new name ends in 11. A failed
                        // parse sets nextNumber to 0, but the else branch then overwrites it; a
                        // numeric suffix above int range also lands there.
                        bool isNumeric = int.TryParse(lastNumber, out nextNumber);
                        if (isNumeric) {
                            nextNumber++;
                        }
                        else {
                            //Number is alphanumeric, check the number of digit and "up" plus one
                            string newNumber = "1";
                            // A non-numeric suffix gives 1 followed by one zero per character, so
                            // "3a" gives 100 and an empty suffix gives 1. At most nine zeros are
                            // added, so the number stays within int range.
                            for (int i = 0; i < lastNumber.Length && i < 9; i++) {
                                newNumber += "0";
                            }
                            nextNumber = int.Parse(newNumber);
                        }
                    }
                }
            }

            TapeColour TapeColour = new TapeColour();

            // Sets the field directly, which does the same thing as the TapeColourName setter;
            // with no match in the query the name is "New Tape Color 1".
            TapeColour.tapeColourName = DefaultName + " " + nextNumber.ToString();
            TapeColour.IsActive = true;

            // Saved through the base Save in the caller's transaction before it is returned.
            TapeColour.Save(connection, trans, true);

            return TapeColour;
        }


        /// <summary>
        /// Writes the name with its 50-character limit and the active flag after the base values.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values) {
            base.AddFieldValues(values);
            values.AddFieldValue("TapeColourName", this.TapeColourName, FLEN_TapeColourName);
            values.AddFieldValue("IsActive", this.IsActive);
        }
    }
}
