/*
 * A Charge with nothing added, posted as the body of charge searches.
 */
using GalnoBex.Json;

namespace Alravik.VisualCasino.SinClient7.BL.Event
{
	public class ChargeFinder : Charge
	{

	}
}
