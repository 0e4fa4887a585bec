/*
 * Fixes disposition venues from None 0, the default, through Evidence 5.
 */
namespace Alravik.VisualCasino.BL
{
    public enum DispositionVenue
    {
        None				= 0,
        ReturnedToOwner     = 1,
        ShippedToOwner      = 2,
        Donated             = 3,
        Destroyed           = 4,
        Evidence       		= 5
    }
}
