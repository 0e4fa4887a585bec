/*
 * Fixes linkable item kinds, from None 0 through SINAlert 7.
 */
namespace Alravik.VisualCasino.BL
{
	public enum LinkType
	{
		None		= 0,
		Patron		= 1,
		Suspect		= 2,
		Employee	= 3,
		DailyLog	= 4,
		CustomForm	= 5,
		Incident	= 6,
		SINAlert	= 7
	}
}
