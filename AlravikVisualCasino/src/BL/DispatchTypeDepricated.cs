/*
 * Gives six dispatch types fixed values, from Accident 0 through Other 5.
 */
namespace Alravik.VisualCasino.BL
{
    public enum DispatchTypeDepricated
    {
        Accident    = 0,
        Injury      = 1,
        Minor       = 2,
        Major       = 3,
        HighRisk    = 4,
        Other       = 5
    }
}
