/*
 * An Arrest subclass with no members of its own, posted as the search criteria by FindArrest.
 */
using GalnoBex.Json;

namespace Alravik.VisualCasino.SinClient7.BL.Event
{
	public class ArrestFinder: Arrest
	{
	}
}
