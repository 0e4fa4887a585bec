/*
 * Tests person import and search: the CSV record validator's collected messages, the WHERE clause
 * and option summary of PersonSearchCriteria, the INSERT and UPDATE text of PersonSqlQueryBuilder,
 * camera list ordering, unit conversion of height and weight text, and the birth date set from a
 * SIN file age. Camera.FetchCameraList takes its rows from a RecordingConnection table, and the
 * statement it ran is checked afterward.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using Alravik.Tests.Renronia;
using Alravik.VisualCasino.BL;
using Xunit;

namespace Alravik.Tests.BL
{
    public class PersonTests
    {
        [Fact]
        public void CsvRecordValidatorReportsEveryBrokenRule()
        {
            // Validate returns true for a good record and otherwise throws one ValidationException
            // whose message gives each broken rule on its own line.
            PersonCsvRecordValidator validator = new PersonCsvRecordValidator();
            Assert.True(validator.Validate(new PersonCsvImportRecord { PersonType = PersonType.Employee, EmployeeNumber = "E1", BanStatus = BanStatus.NotBanned }));
            Assert.True(validator.Validate(new PersonCsvImportRecord { PersonType = PersonType.Suspect, IsTempBanned = true, BanStatus = BanStatus.TempBanned }));

            // The record breaks three rules: an employee number on a suspect, both ban flags set,
            // and a status that does not match IsTempBanned.
            ValidationException error = Assert.Throws<ValidationException>(() => validator.Validate(new PersonCsvImportRecord
            {
                PersonType = PersonType.Suspect,
                EmployeeNumber = "E2",
                IsTempBanned = true,
                IsPermanentlyBanned = true,
                BanStatus = BanStatus.PermanentlyBanned,
            }));
            Assert.Equal(new[]
            {
                "Suspect should not have an Employee Number.",
                "Cannot be both temporarily and permanently banned.",
                "BanStatus must be TempBanned if IsTempBanned is true.",
            }, error.Message.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
        }

        [Fact]
        public void SearchCriteriaLetsExactIdMatchBypassFiltersButNotType()
        {
            PersonSearchCriteria criteria = new PersonSearchCriteria
            {
                PersonID = "42",
                PersonTypes = { PersonType.Suspect },
                hasPatronsCIDSearchPermission = true,
                hasPatronsLocalSearchPermission = true,
            };
            // options receives a readable summary; "Only Active" shows the active filter is on by
            // default.
            string where = criteria.GetWhereClauseSQL(out string options);

            Assert.Equal("Person ID 42, Only Active", options);
            // The full filter (ID, LIKE on account and employee numbers, type, active) is ORed
            // with exact ID, account and employee matches, and the type test is ANDed again
            // outside, so an exact match skips the active filter but not the type.
            Assert.Equal("WHERE (((Persons.PersonId = 42 OR\r\nPersons.AccountNumber LIKE '%42%' OR\r\nPersons.EmployeeNumber LIKE '%42%') AND PersonType IN ('Suspect') AND (Persons.IsActive <> 0)) OR\r\n"
                + "Persons.PersonId = 42 OR\r\nPersons.AccountNumber = '42' OR\r\nPersons.EmployeeNumber = '42') AND\r\nPersonType IN ('Suspect')", where);
            // Without either permission no person can match.
            Assert.EndsWith("Persons.IsCID <> 0 AND\r\nPersons.IsCID = 0", new PersonSearchCriteria().WhereClauseSQL);
        }

        [Fact]
        public void SqlQueryBuilderWritesSetColumnsOnly()
        {
            Guid guid = Guid.NewGuid();
            // The apostrophes in LastName and AccountNumber check quote doubling.
            PersonCsvImportRecord person = new PersonCsvImportRecord
            {
                PersonGUID = guid,
                PersonType = PersonType.Suspect,
                LastName = "O'Hara",
                Height = 180,
                IsActive = true,
                AccountNumber = "A'1",
                BanStatus = BanStatus.Unknown,
            };
            PersonSqlQueryBuilder builder = new PersonSqlQueryBuilder();

            // Unset nullable fields are left out; value-type fields are always written.
            Assert.Equal("INSERT INTO [Persons] ([PersonGUID], [PersonId], [PersonType], [LastName], [Height], [AccountNumber], [IsActive], [IsTempBanned], "
                + "[IsPermanentlyBanned], [IsSelfExcluded], [BanStatus], [CreatedByCustomerId]) VALUES ('" + guid + "', 0, 'Suspect', 'O''Hara', 180, 'A''1', 1, 0, 0, 0, 'Unknown', 0);",
                builder.BuildInsertQuery(person));
            // The update finds the row by AccountNumber.
            Assert.EndsWith("[BanStatus] = 'Unknown', [CreatedByCustomerId] = 0 WHERE [AccountNumber] = 'A''1';", builder.BuildUpdateQuery(person));
            Assert.Throws<ArgumentNullException>(() => builder.BuildInsertQuery(null));
        }

        [Fact]
        public void CameraListIsSortedByNumberInName()
        {
            DataTable table = new DataTable();
            table.Columns.Add("CameraGUID", typeof(Guid));
            table.Columns.Add("CameraName");
            table.Columns.Add("IsActive", typeof(int));
            // Pit 2 and Pit 02b come before Pit 10 in the expected order, so the number in a name
            // compares by value, not as text.
            foreach (string name in new[] { "Pit 10", "lobby", "Pit 2", "10 Door", "Pit 02b" })
                table.Rows.Add(Guid.NewGuid(), name, 1);
            RecordingConnection connection = new RecordingConnection { Results = new[] { table } };

            var cameras = Camera.FetchCameraList(connection, null, true, Guid.Empty);

            Assert.Equal(new[] { "10 Door", "lobby", "Pit 2", "Pit 02b", "Pit 10" }, cameras.Select(c => c.CameraName));
            // The query keeps the given camera even when it is inactive.
            Assert.Contains("WHERE Cameras.CameraGUID = @CameraGUID OR Cameras.IsActive = 1", connection.Executed[0]);
        }

        [Fact]
        public void HeightAndWeightTextKeepTheirUnits()
        {
            Assert.Equal(70, Person.GetStringToHeightInches("70 in."));
            // 80 kilograms gives 176 pounds, 80 × 2.2.
            Assert.Equal(176, Person.GetStringToWeightPounds("80 kilograms"));
            Assert.Equal(180, Person.GetStringToWeightPounds("180 lbs"));
        }

        [Fact]
        public void SinFileAgeSetsBirthDateThatManyYearsBeforeTheAlert()
        {
            SinEntity sin = new SinEntity { SinDate = new DateTime(2024, 5, 6) };
            // An age of 40 puts the birth date 40 years before SinDate, on the same day and month.
            SinFileImporter.AddSinElement(sin, new SinChildren(), "Age", "40");
            Assert.Equal(new DateTime(1984, 5, 6), sin.DOB);
        }
    }
}
