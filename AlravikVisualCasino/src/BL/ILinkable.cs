using System;

namespace Alravik.VisualCasino.BL
{
	/// <summary>
	/// ItemGuid identifies the item, and ItemIdentification is the readable number shown to users.
	/// </summary>
	public interface ILinkable
	{
		LinkType ItemType					{ get; }
		Guid ItemGuid                       { get; }
		string ItemIdentification           { get; } // Report ID for Incidents, Log Number for DailyLogs, ....
	}
}
