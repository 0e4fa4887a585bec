/*
 * Declares a destination as a read-write id string and a name.
 */
namespace Alravik.VisualCasino.BL
{
	public interface IDestination
	{
		string DestinationId		{ get; set; }
		string DestinationName      { get; set; }
	}
}
