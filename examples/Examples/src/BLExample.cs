/*
 * Builds a Person in memory, writes its HTML to the temp folder and prints that markup as plain
 * text. It then prints the options text and the SQL filter that a PersonSearchCriteria builds from
 * a name, a person type, a banned-only flag and two permission flags.
 */
using System.Text.RegularExpressions;
using Alravik.VisualCasino.BL;

namespace Alravik.Examples
{
    /// <summary>AlravikVisualCasino's BL without a database: a person built in memory written as its HTML report, and the SQL a search criteria builds.</summary>
    public static class BLExample
    {
        public static void Run(string[] args)
        {
            var person = new Person
            {
                Type = PersonType.Patron, FirstName = "John", LastName = "Doe", AccountNumber = "A-1047", Gender = PersonGender.Male,
                Race = "White", EyeColor = "Brown", HairColor = "Black", Height = 71, Weight = 180, IsActive = true,
                PhysicalComments = "Scar over the left eye & a limp",
            };
            string html = person.ToHtml(false);
            string file = Path.Combine(Path.GetTempPath(), "bl-person.html");
            File.WriteAllText(file, html);
            Console.WriteLine("Person.ToHtml -> " + file + " (" + html.Length + " chars), its text:");
            // Tags become spaces before decoding, so entities such as the escaped ampersand in the
            // comments turn back into characters; runs of whitespace then collapse to single
            // spaces.
            Console.WriteLine("  " + Regex.Replace(System.Web.HttpUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " ")), @"\s+", " ").Trim());

            var criteria = new PersonSearchCriteria { Name = "john doe", PersonTypes = { PersonType.Patron }, OnlyBanned = true,
                hasPatronsLocalSearchPermission = true, hasPatronsCIDSearchPermission = true };
            // The SQL comes back as the return value and the options text through the out
            // parameter.
            string sql = criteria.GetWhereClauseSQL(out string options);
            Console.WriteLine("PersonSearchCriteria options: " + options);
            Console.WriteLine("its SQL filter:\n" + sql);
        }
    }
}
