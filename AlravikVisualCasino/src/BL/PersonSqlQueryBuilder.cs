/*
 * Turns a PersonCsvImportRecord into literal SQL text for the Persons table. A fixed table pairs
 * record property names with column names. Both builders walk that table in order, read each
 * property by reflection, skip missing properties and null values, and format the rest as SQL
 * literals by type. BuildInsertQuery yields an INSERT with matching column and value lists, and
 * BuildUpdateQuery an UPDATE keyed on AccountNumber. TestSave prints both for a sample record.
 */
using System;
using System.Data.SqlTypes;
using System.Globalization;
using System.Text;
using Renronia.Data;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// The order of columnMappings fixes the column order in both statements. Most properties map
    /// to a column of the same name, but Alias goes to AliasSummary, Photos to Suspect7Id and
    /// Keywords to Suspect7Source.
    /// </summary>
    public class PersonSqlQueryBuilder
    {
        // Mapping of PersonCsvImportRecord properties to SQL column names
        private static readonly (string Property, string Column)[] columnMappings =
        {
            ("PersonGUID", "PersonGUID"),
            ("PersonId", "PersonId"),
            ("PersonType", "PersonType"),
            ("Gender", "Gender"),
            ("FirstName", "FirstName"),
            ("MiddleName", "MiddleName"),
            ("LastName", "LastName"),
            ("EyeColor", "EyeColor"),
            ("HairColor", "HairColor"),
            ("Height", "Height"),
            ("Weight", "Weight"),
            ("Race", "Race"),
            ("Build", "Build"),
            ("AddressStreet", "AddressStreet"),
            ("AddressCity", "AddressCity"),
            ("AddressStateProvince", "AddressStateProvince"),
            ("AddressZipCode", "AddressZipCode"),
            ("AddressCountry", "AddressCountry"),
            ("PhoneNumber", "PhoneNumber"),
            ("LicenseNumber", "LicenseNumber"),
            ("LicenseStateProvince", "LicenseStateProvince"),
            ("LicenseCountry", "LicenseCountry"),
            ("SSN", "SSN"),
            ("Email", "Email"),
            ("Category", "Category"),
            ("AccountNumber", "AccountNumber"),
            ("EmployeeNumber", "EmployeeNumber"),
            ("PositionGuid", "PositionGuid"),
            ("IsActive", "IsActive"),
            ("IsTempBanned", "IsTempBanned"),
            ("TempBannedDate", "TempBannedDate"),
            ("IsPermanentlyBanned", "IsPermanentlyBanned"),
            ("IsSelfExcluded", "IsSelfExcluded"),
            ("BanStatus", "BanStatus"),
            ("DOB", "DOB"),
            ("PhysicalComments", "PhysicalComments"),
            ("Alias", "AliasSummary"),
            ("Photos", "Suspect7Id"),
            ("Keywords", "Suspect7Source"),
            ("CreatedByCustomerCode", "CreatedByCustomerCode"),
            ("CreatedByCustomerId", "CreatedByCustomerId")
        };

        /// <summary>
        /// Builds an SQL INSERT statement from a PersonCsvImportRecord object.
        /// </summary>
        /// <param name="person">The person record to convert into an SQL INSERT statement.</param>
        /// <returns>An SQL INSERT statement as a string.</returns>
        public string BuildInsertQuery(PersonCsvImportRecord person)
        {
            if (person == null)
            {
                throw new ArgumentNullException(nameof(person), "Person record cannot be null.");
            }

            var tableName = "Persons";
            var columnBuilder = new StringBuilder();
            var valueBuilder = new StringBuilder();

            // Each non-null property adds its column and its value in the same iteration, which
            // keeps the two lists aligned by position.
            foreach (var mapping in columnMappings)
            {
                var propertyName = mapping.Property;
                var columnName = mapping.Column;

                // Get the property value via reflection
                var property = typeof(PersonCsvImportRecord).GetProperty(propertyName);

                if (property != null)
                {
                    var value = property.GetValue(person);

                    // Null values are left out rather than written as NULL, so the statement does
                    // not mention those columns at all.
                    if (value != null)
                    {
                        columnBuilder.Append($"[{columnName}], ");

                        // Handle different data types
                        if (value is string || value.GetType().IsEnum)
                        {
                            valueBuilder.Append($"'{value.ToString().Replace("'", "''")}', ");
                        }
                        else if (value is bool)
                        {
                            // Booleans are written unquoted as 1 or 0.
                            valueBuilder.Append($"{((bool)value ? 1 : 0)}, ");
                        }
                        else if (value is DateTime)
                        {
                            // Values whose Ticks are at or below SqlDateTime.MinValue.TimeTicks
                            // are swapped for SqlDateTime.MinValue. The next line unwraps that
                            // back to a DateTime for formatting.
                            if (((DateTime)value).Ticks <= SqlDateTime.MinValue.TimeTicks)
                            {
                                value = SqlDateTime.MinValue;
                            }

                            // Uses invariant-culture ISO-style text, so 15 May 1990 becomes
                            // '1990-05-15T00:00:00.000'.
                            valueBuilder.Append($"'{(value is SqlDateTime ? ((SqlDateTime)value).Value : (DateTime)value).ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture)}', ");
                        }
                        else if (value is Guid)
                        {
                            valueBuilder.Append($"'{value.ToString()}', ");
                        }
                        else
                        {
                            // Any other type, such as a numeric Height of 180, is written unquoted
                            // as its string form, here 180.
                            valueBuilder.Append($"{value}, ");
                        }
                    }
                }
            }

            // Remove trailing commas
            if (columnBuilder.Length > 0)
            {
                // Every appended item ends with ", ", so cutting two characters removes only the
                // last separator. If every value is null, both lists stay empty and the result is
                // "INSERT INTO [Persons] () VALUES ();".
                columnBuilder.Length -= 2; // Remove last ", "
            }

            if (valueBuilder.Length > 0)
            {
                valueBuilder.Length -= 2; // Remove last ", "
            }

            return $"INSERT INTO [{tableName}] ({columnBuilder}) VALUES ({valueBuilder});";
        }

        /// <summary>
        /// Builds an SQL UPDATE statement from a PersonCsvImportRecord object using AccountNumber as the key.
        /// </summary>
        /// <param name="person">The person record to convert into an SQL UPDATE statement.</param>
        /// <returns>An SQL UPDATE statement as a string.</returns>
        public string BuildUpdateQuery(PersonCsvImportRecord person)
        {
            // Uses the same traversal and formatting as BuildInsertQuery but produces "[Column] =
            // value" pairs. AccountNumber also appears in the SET list whenever it is non-null.
            if (person == null)
            {
                throw new ArgumentNullException(nameof(person), "Person record cannot be null.");
            }

            var tableName = "Persons";
            var updateBuilder = new StringBuilder();

            foreach (var mapping in columnMappings)
            {
                var propertyName = mapping.Property;
                var columnName = mapping.Column;

                // Get the property value via reflection
                var property = typeof(PersonCsvImportRecord).GetProperty(propertyName);

                if (property != null)
                {
                    var value = property.GetValue(person);

                    if (value != null)
                    {
                        updateBuilder.Append($"[{columnName}] = ");

                        // Handle different data types
                        if (value is string || value.GetType().IsEnum)
                        {
                            updateBuilder.Append($"'{value.ToString().Replace("'", "''")}', ");
                        }
                        else if (value is bool)
                        {
                            updateBuilder.Append($"{((bool)value ? 1 : 0)}, ");
                        }
                        else if (value is DateTime)
                        {
                            if (((DateTime)value).Ticks <= SqlDateTime.MinValue.TimeTicks)
                            {
                                value = SqlDateTime.MinValue;
                            }

                            updateBuilder.Append($"'{(value is SqlDateTime ? ((SqlDateTime)value).Value : (DateTime)value).ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture)}', ");
                        }
                        else if (value is Guid)
                        {
                            updateBuilder.Append($"'{value.ToString()}', ");
                        }
                        else
                        {
                            updateBuilder.Append($"{value}, ");
                        }
                    }
                }
            }

            // Remove trailing comma
            if (updateBuilder.Length > 0)
            {
                updateBuilder.Length -= 2; // Remove last ", "
            }

            // person.AccountNumber must be non-null because Replace is called on it. Its quotes
            // are doubled just like other strings.
            return $"UPDATE [{tableName}] SET {updateBuilder} WHERE [AccountNumber] = '{person.AccountNumber.Replace("'", "''")}';";
        }
        
        /// <summary>
        /// Builds a sample record and writes both generated statements to the console.
        /// </summary>
        public static void TestSave()
        {
            PersonCsvImportRecord person = new PersonCsvImportRecord
            {
                PersonType = PersonType.External,
                Gender = PersonGender.Male,
                FirstName = "John",
                LastName = "Doe",
                EyeColor = "Blue",
                HairColor = "Black",
                Height = 180,
                Weight = 80,
                IsActive = true,
                IsTempBanned = false,
                DOB = new DateTime(1990, 5, 15),
                PhysicalComments = "Scar on left arm",
                Alias = "Johnny D",
                Photos = "photo123.jpg",
                Keywords = "VIP"
            };

            Console.WriteLine(new PersonSqlQueryBuilder().BuildInsertQuery(person));
            Console.WriteLine(new PersonSqlQueryBuilder().BuildUpdateQuery(person));
        }
    }
}
