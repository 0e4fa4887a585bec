/*
 * Registers seven rules in its constructor. Each rule is an implication written as "not the
 * condition, or the requirement", so it passes whenever its condition does not apply. Validate on
 * the base class runs all of them and reports every failure together.
 */
namespace Alravik.VisualCasino.BL
{
    using System.ComponentModel.DataAnnotations;

    public class PersonCsvRecordValidator : Validator<PersonCsvImportRecord>
    {
        public PersonCsvRecordValidator()
        {
            Rule(
                r => r.PersonType != PersonType.Suspect || string.IsNullOrWhiteSpace(r.EmployeeNumber),
                "Suspect should not have an Employee Number.");

            Rule(
                r => r.PersonType != PersonType.Suspect || r.PositionGuid == null,
                "Suspect should not have a Position GUID.");

            Rule(
                r => r.PersonType != PersonType.Employee || !string.IsNullOrWhiteSpace(r.EmployeeNumber),
                "Employee must have an Employee Number.");

            Rule(
                r => !(r.IsTempBanned && r.IsPermanentlyBanned),
                "Cannot be both temporarily and permanently banned.");

            Rule(
                r => !r.IsPermanentlyBanned || r.BanStatus == BanStatus.PermanentlyBanned,
                "BanStatus must be PermanentlyBanned if IsPermanentlyBanned is true.");

            Rule(
                r => !r.IsTempBanned || r.BanStatus == BanStatus.TempBanned,
                "BanStatus must be TempBanned if IsTempBanned is true.");

            // Example: no ban flags and BanStatus TempBanned fails here. IsTempBanned true with
            // BanStatus TempBanned passes this rule and the rules at 833 and 841.
            Rule(
             r => r.IsTempBanned || r.IsPermanentlyBanned || r.BanStatus == BanStatus.NotBanned || r.BanStatus == BanStatus.Unknown,
                "BanStatus must be NotBanned or Unknown if no ban flags are set."
            );
        }
    }
}
