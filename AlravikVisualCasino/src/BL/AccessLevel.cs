/*
 * Names two access levels, Read (0) and Modify (1), numbered by position.
 */
namespace Alravik.VisualCasino.BL
{
	public enum AccessLevel
	{
		Read,
		Modify,
	}
}
