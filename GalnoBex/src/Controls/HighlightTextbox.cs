using FastColoredTextBoxNS;

namespace GalnoBex.Controls
{	
	/// <summary>
	/// Adds no behaviour of its own; every feature comes from FastColoredTextBox.
	/// </summary>
	public class HighlightTextbox : FastColoredTextBox
	{
		/// <summary>
		/// Constructor - Initializes a HighlightTextbox object.
		/// </summary>
		public HighlightTextbox()
		{
		}
	}
}
