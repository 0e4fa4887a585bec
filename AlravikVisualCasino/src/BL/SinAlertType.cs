/*
 * Lists seven alert kinds by position, from Archive 0 through Empty 6.
 */
namespace Alravik.VisualCasino.BL
{
	public enum SinAlertType
	{
		Archive,
		New,
        Sent,
        Sending,
        Draft,
        Read,
        Empty,
    }
}
