using Alravik.VisualCasino.BL;

namespace Alravik.Examples
{
    /// <summary>001's BL without a database: an entity built in memory written as its HTML report, and the SQL a search criteria builds.</summary>
    public static class BLExample
    {
        public static void Run(string[] args)
        {
            var group = new ClearanceGroup { ClearanceGroupGUID = Guid.NewGuid(), ClearanceGroupName = "Surveillance & Security", IsActive = true };
            foreach (string name in new[] { "Supervisors", "Investigators" })
                group.ClearanceGroupGroups.Add(new ClearanceGroupGroup { ClearanceGroupGUID = group.ClearanceGroupGUID, GroupGUID = Guid.NewGuid(), GroupName = name });
            string file = Path.Combine(Path.GetTempPath(), "bl-example.html");
            File.WriteAllText(file, group.ToHtml());
            Console.WriteLine("ClearanceGroup HTML report: " + file + "; group summary: " + group.ClearanceGroupGroupSummary);
            Console.WriteLine(group.ToHtml());

            var criteria = new DailyLogSearchCriteria
            {
                DailyLogNumber = "DL 2024",
                HighPriority = true,
                StartDateLow = new DateTime(2024, 3, 1),
                StartDateHigh = new DateTime(2024, 3, 31),
            };
            Console.WriteLine("DailyLogSearchCriteria options: " + criteria.GetOptionsDisplay());
            Console.WriteLine("WHERE clause:\n" + criteria.GetWhereClause(out Dictionary<string, object> parameters));
        }
    }
}
