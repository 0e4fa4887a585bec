namespace VersionManagement
{
	/// <summary>
	/// Kind of file a version update carries; stored by name.
	/// </summary>
	public enum FileType
	{
		Application
	}
}
