/*
 * Fixes lost-and-found kinds from None 0 through Disposition 3.
 */
namespace Alravik.VisualCasino.BL
{
    public enum LostAndFoundType
    {
        None 			= 0,
        Lost 			= 1,
        Found 			= 2,
        Disposition   	= 3
    }
}
