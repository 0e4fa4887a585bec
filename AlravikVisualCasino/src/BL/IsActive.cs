namespace Alravik.VisualCasino.BL
{
	/// <summary>
	/// Whether disabled rows are included by a select query: Yes gives the plain query with no
	/// enabled filter, for the caller to add its own WHERE.
	/// </summary>
	public enum IsActive
	{
		Yes = 1
	}
}
