/*
 * Declares a person name as first, last and middle strings.
 */
namespace Alravik.VisualCasino.BL
{
    public interface IName
    {						   
        string First            { get; set; }
        string Last            	{ get; set; }
        string Middle           { get; set; }
    }
}
