/*
 * Declares a note as a creation time, an author string and comment text.
 */
using System;

namespace Alravik.VisualCasino.BL
{
	public interface INote
	{
		DateTime CreationDate       { get; set; }
		string CreatedBy            { get; set; }
		string Comments             { get; set; }
	}
}
