/*
 * Collects per-table storage figures by running sp_spaceused on each user table through
 * sp_MSforeachtable and parsing the text columns it returns. GetTableSpaceUsedList sets the
 * command's text, reads every result set and builds one TableSpaceUsed per row, using ToKB for the
 * four size columns.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace Renronia.Data
{
    /// <summary>
    /// One table's row of sp_spaceused; the sizes are in KB.
    /// </summary>
    public class TableSpaceUsed
    {
        public string TableName { get; set; }
        public long RowCount { get; set; }
        public float Reserved { get; set; }
        public float Data { get; set; }
        public float Index { get; set; }
        public float Unused { get; set; }

        /// <summary>
        /// Reads sp_spaceused's size text: "123 KB" gives 123.
        /// </summary>
        public static float ToKB(string text)
        {
            // The invariant culture makes "1.5 KB" parse the same on any machine; any unit other
            // than KB stays in the text and makes float.Parse throw.
            return float.Parse(text.Replace("KB", "").Trim(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs sp_spaceused for every user table of the command's database.
        /// </summary>
        public static IList<TableSpaceUsed> GetTableSpaceUsedList(DbCommand command)
        {
            List<TableSpaceUsed> list = new List<TableSpaceUsed>();
            // The doubled quotes put each table name in quotes inside the inner string, and
            // sp_MSforeachtable puts that name in place of the question mark.
            command.CommandText = "EXEC sp_MSforeachtable 'EXEC sp_spaceused ''?'''";
            using (DbDataReader reader = command.ExecuteReader())
            {
                // Each table gives its own result set, so the do-while walks them all with
                // NextResult; a single Read loop would stop after the first table.
                do
                {
                    while (reader.Read())
                    {
                        list.Add(new TableSpaceUsed
                        {
                            TableName = SQLUtils.ReadString(reader, "name"),
                            RowCount = long.Parse(SQLUtils.ReadString(reader, "rows").Trim(), CultureInfo.InvariantCulture),
                            Reserved = ToKB(SQLUtils.ReadString(reader, "reserved")),
                            Data = ToKB(SQLUtils.ReadString(reader, "data")),
                            Index = ToKB(SQLUtils.ReadString(reader, "index_size")),
                            Unused = ToKB(SQLUtils.ReadString(reader, "unused"))
                        });
                    }
                } while (reader.NextResult());
            }
            return list;
        }
    }
}
