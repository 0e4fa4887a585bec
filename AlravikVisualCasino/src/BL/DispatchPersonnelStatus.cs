/*
 * Fixes personnel dispatch states from None 0, the default, through Returned 4.
 */
namespace Alravik.VisualCasino.BL
{
    public enum DispatchPersonnelStatus
    {
        None = 0,                   
        DispatchedToScene = 1,      
        Enroute = 2,                
        ArrivedAtScene = 3,         
        Returned = 4                
    }
}
