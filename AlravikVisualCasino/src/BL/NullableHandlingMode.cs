namespace Alravik.VisualCasino.BL
{
	/// <summary>
	/// Null-if values for string tracks. WillNeverBeNull is a text no field holds, so the value is
	/// always written as given.
	/// </summary>
	public static class NullableHandlingMode
	{
		public const string WillNeverBeNull = "~WillNeverBeNull~";
	}
}
