/*
 * Fixes dispatch states from CalledIn 0 through Completed 3.
 */
namespace Alravik.VisualCasino.BL
{
    public enum DispatchStatus
    {
        CalledIn 	= 0,        
        Dispatched 	= 1,        
        Arrived 	= 2,      
        Completed 	= 3         
    }
}
