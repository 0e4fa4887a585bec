/*
 * A Case with nothing added, posted as the body of case searches.
 */
using GalnoBex.Json;

namespace Alravik.VisualCasino.SinClient7.BL.Event
{
	public class CaseFinder : Case
	{

	}
}
