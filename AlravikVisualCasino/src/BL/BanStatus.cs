/*
 * Gives four ban states fixed values, from NotBanned 0 through Unknown 3.
 */
namespace Alravik.VisualCasino.BL
{
    public enum BanStatus
    {
        NotBanned = 0,
        TempBanned = 1,
        PermanentlyBanned = 2,
        Unknown = 3
    }
}
