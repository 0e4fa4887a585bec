/*
 * Lists five incident person roles, from Patron 0 through Witness 4.
 */
namespace Alravik.VisualCasino.BL
{
    public enum IncidentPersonType
    {
        Patron,
        Employee,
        Victim,
        Suspect,
        Witness
    }
}
