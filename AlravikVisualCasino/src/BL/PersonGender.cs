/*
 * Fixes gender values from None 0 through Unknown 3.
 */
namespace Alravik.VisualCasino.BL
{
    public enum PersonGender
    {
        None 		= 0,
        Male 		= 1,
        Female 		= 2,
        Unknown 	= 3
    }
}
