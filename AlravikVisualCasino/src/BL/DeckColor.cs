/*
 * Stores deck colors, each a name with an active flag, saved through the DbObject base using the
 * columns from AddFieldValues. FetchDeckColors builds its query from the select helpers, sorts by
 * color and reads the rows with SetPropertiesWithReader. IsDuplicate checks a name before saving,
 * and GenerateNew creates a saved color with the next numbered default name. The instance
 * CanDelete goes through the Guid overload, which runs the CanDeleteDeckColor stored procedure.
 */
using System;
using System.Collections.Generic;
using Renronia;
using Renronia.Data;
using System.Data.Common;
using System.Windows.Forms;

namespace Alravik.VisualCasino.BL
{
    public class DeckColor : DbObject
    {
        private string _color;
        /// <summary>
        /// False until Clear or a reader sets it; Clear makes it true.
        /// </summary>
        private bool _isActive = false;

        public DeckColor() 
        {
            // Table and key column the base class uses; the key is exposed as DeckColorGuid.
            base.TableName = "DeckColors";
            base.RecordIDFieldName = "DeckColorGUID";
        }

        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            // Both values come straight from the fields, with no length given for Color.
            values.AddFieldValue("Color", _color);
            values.AddFieldValue("IsActive", _isActive);
        }

        /// <summary>
		/// Select and From fields for reader.
		/// </summary>		
		public static string GetPropertiesSelectFrom()
        {
            // No TOP limit is applied here, so every matching row is read.
            return GetPropertiesSelect(null) + "\r\n" + GetPropertiesFrom();
        }

        /// <summary>
        /// Select and From fields for reader.
        /// </summary>		
        public static string GetPropertiesSelect(int? maxResults)
        {
            string select;
            if (maxResults != null)
            {
                select = "SELECT TOP " + maxResults.Value.ToString();
            }
            else
            {
                select = "SELECT";
            }

            select += @"	DeckColors.*";
            return select;
        }


        /// <summary>
        /// Select and From fields for reader.
        /// </summary>		
        public static string GetPropertiesFrom()
		{
            return @"FROM DeckColors";
		}

        /// <summary>
        /// Returns all colors sorted by Color, or only active ones when activeOnly is true. The
        /// forced GUID is added only with activeOnly, since without the filter every row is
        /// returned anyway; a null GUID adds nothing.
        /// </summary>
        public static List<DeckColor> FetchDeckColors(DbConnection connection, bool activeOnly, Guid forceIncludeDeckColorGuid)
        {
            List<DeckColor> list = new List<DeckColor>();            
            string query = GetPropertiesSelectFrom();

            // Stays empty when activeOnly is false, so no WHERE clause is appended.
            string where = "";
            if (activeOnly == true)
            {
                where = @"(IsActive <> 0)";
            }

            // AddToken is given " OR " as separator, so the forced GUID is an alternative to the
            // active test rather than an extra restriction, and the forced color is returned even
            // when inactive.
            if (activeOnly == true && !Toolkit.IsNullGuid(forceIncludeDeckColorGuid))
            {
                where = Toolkit.AddToken(where, @"(DeckColorGUID = " + Toolkit.GuidToQuotedStr(forceIncludeDeckColorGuid) + ")", " OR ");
            }

            if (where != "")
            {
                query += "\r\nWHERE " + where;
            }

            query += "\r\nORDER BY Color";

            // When GetControlKeyState reports true, the query text goes to ShowConstantString. A
            // false answer from it returns the empty list without running the query.
            if (FormsToolkit.GetControlKeyState())
            {
                if (!FormsToolkit.ShowConstantString(query))
                {
                    return list;
                }
            }
            // Runs without a transaction.
            using (DbDataReader reader = ADOHelper.ExecuteReader(connection, query))
            {
                while (reader.Read())
                {
                    DeckColor row = new DeckColor();
                    row.SetPropertiesWithReader(reader);
                    list.Add(row);
                }
            }
            return list;
        }

        /// <summary>
        /// The string overload always allows deletion with an empty reason. The instance method
        /// passes a Guid, so it reaches the stored-procedure overload instead.
        /// </summary>
        public static bool CanDelete(DbConnection connection, DbTransaction trans, string deckColor, out string noDeleteReason)
        {
            noDeleteReason = "";
            return true;
        }

        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            
            _color = SQLUtils.ReadString(reader, "Color");
            // The flag is stored as an integer and read as a bool.
            _isActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
        }

        public override void Clear()
        {
            base.Clear();
            _color = "";
            // A cleared color is active by default, unlike a freshly constructed one.
            _isActive = true;
        }

        public override bool CanDelete(DbConnection connection, DbTransaction transaction, out string noDeleteReason)
        {
            // RecordID is a Guid, so this calls the overload that runs the stored procedure.
            return CanDelete(connection, transaction, RecordID, out noDeleteReason);
        }
        
        public string Color
        {
            get
            {
                return _color;
            }
            set
            {
                _color = value;
            }
        }
        public bool IsActive
        {
            get
            {
                return _isActive;
            }
            set
            {
                _isActive = value;
            }
        }
        public Guid DeckColorGuid
        {
            get
            {
                return RecordID;
            }
            set
            {
                RecordID = value;
            }
        }


        #region "CRUD Statements"


        /// <summary>
        /// The stored procedure's first row supplies both the answer and the reason; if it returns
        /// no row, an exception is thrown. The GUID is inlined into the EXECUTE text as a quoted
        /// string.
        /// </summary>
        public static bool CanDelete(DbConnection connection, DbTransaction trans, Guid DeckColorGuid, out string noDeleteReason)
        {
            using (DbDataReader reader = ADOHelper.ExecuteReader(connection, trans, "EXECUTE dbo.CanDeleteDeckColor @DeckColorGUID = " + Toolkit.GuidToQuotedStr(DeckColorGuid)))
            {
            
                if(reader.Read())
                {
                    noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                    return SQLUtils.ReadLogicalInt(reader, "CanDelete");
                }

                throw new Exception("No rows returned from CanDeleteDeckColor stored procedure");
            }            
        }


        /// <summary>
        /// typeGuid is the color being edited and is excluded, so keeping a color's own name is not
        /// a duplicate; any other row with the trimmed name counts.
        /// </summary>
        public static bool IsDuplicate(DbConnection connection, DbTransaction trans, string name, Guid typeGuid)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;

                command.CommandText = GetPropertiesSelectFrom()
                    + @"
WHERE DeckColors.Color = @Color"
+ @"
AND DeckColors.DeckColorGuid <> " + SQLUtils.ToQuotedString(typeGuid);                
                SQLUtils.AddParameter(command, "@Color", name.Trim());

                using (DbDataReader reader = command.ExecuteReader())
                {
                    return reader.Read();
                }
            }
        }


        public static DeckColor GenerateNew(DbConnection connection, DbTransaction trans)
        {
            string asking = "New Deck Color";
            // "New Deck Color" is 14 characters, so trunc is 15, the position of the space before
            // the number. For "New Deck Color 3" the suffix " 3" trims to "3" and the new color
            // becomes "New Deck Color 4".
            int trunc = asking.Length + 1;

            // Stays 1 when no color starts with the prefix, giving "New Deck Color 1".
            int num = 1;
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;

                // Sorting by length first puts "New Deck Color 10" ahead of "New Deck Color 9",
                // which a text sort alone would rank higher.
                command.CommandText = @"SELECT Top 1 SUBSTRING(Color, " + trunc.ToString() + @", 10) AS TypeNumber
FROM DeckColors
WHERE Color LIKE " + SQLUtils.ToQuotedString(asking + "%")
+ @"
ORDER BY LEN(Color) DESC, 
SUBSTRING(Color, " + trunc.ToString() + @", 10) DESC";

                using (DbDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        string val = SQLUtils.ReadString(reader, "TypeNumber").Trim();
                        // A suffix that is not an int becomes 1 followed by one zero per
                        // character, at most nine, e.g. "s" from "New Deck Colors" gives 10.
                        if (!int.TryParse(val, out num))
                        {
                            //If its obscenely large, just make the next bigger more safeley.
                            string zeros = "1";
                            for (int i = 0; i < val.Length && i < 9; i++)
                            {
                                zeros += "0";
                            }

                            num = int.Parse(zeros);
                        }
                        else
                        {
                            num++;
                        }
                    }
                }
            }


            DeckColor deckColor = new DeckColor()
            {
                Color = asking + " " + num.ToString()
                , IsActive = true                
            };

            // Saved in the caller's transaction before it is returned.
            deckColor.Save(connection, trans, true);
            return deckColor;
        }
        #endregion
    }
}
