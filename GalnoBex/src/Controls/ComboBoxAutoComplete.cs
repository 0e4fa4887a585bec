using System;
using System.Windows.Forms;
using System.Drawing;

namespace GalnoBex.Controls
{
	/// <summary>
	/// Provides a series of useful methods for adding AutoComplete functionality to
	/// a ComboBox.
	/// </summary>
	public static class ComboBoxAutoComplete {
		/// <summary>
		/// Configures <paramref name="comboBox"/> to suggest items as the user types.  Suggested items
		/// are selected from the the <see cref="ComboBox.Items"/> collection.
		/// </summary>
		/// <param name="comboBox">The combobox for which auto complete is being enabled.</param>
		/// <param name="allowNew">Whether the user is allowed to enter a value that is not in the list.</param>
		/// <remarks>If <paramref name="allowNew"/> is false, the combobox will validate the text
		/// as the user types, and the text box text will be red for invalid items.</remarks>
		public static void InitAutoComplete(this ComboBox comboBox, bool allowNew) {
			// Since we want to look in the Items collection, AutoCompleteSource must be
			// set to ListItems:
			comboBox.AutoCompleteSource = AutoCompleteSource.ListItems;

			// Note that this comes with a caveat -- existing suggest items must start
			// with the text the user types.
			comboBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;

			// ValidateText reads the allowNew flag back from Tag, so anything else later stored in
			// Tag changes validation.
			comboBox.Tag = allowNew;

			comboBox.Disposed += comboBox_Disposed;
			comboBox.TextChanged += comboBox_TextChanged;

			// reset the text color while the list is open, and validate again once it closes:
			comboBox.DropDown += comboBox_DropDown;
			comboBox.DropDownClosed += comboBox_DropDownClosed;
		}

		/// <summary>
		/// Valid means new values are allowed, the text is blank, or it exactly matches an item;
		/// only invalid text turns red. A Tag that is not a bool counts as not allowing new values.
		/// </summary>
		public static bool ValidateText(this ComboBox comboBox) {
			bool allowNew = false;
			if (comboBox.Tag is bool) {
				allowNew = (bool)comboBox.Tag;
			}

			// If new values are allowed, any text is valid.
			if (allowNew) {
				comboBox.ForeColor = SystemColors.WindowText;
				return true;
			}

			// otherwise, get the text:
			string txt = comboBox.Text;

			// is the combobox blank?  Blank text is always valid:
			if (String.IsNullOrEmpty(txt)) {
				comboBox.ForeColor = SystemColors.WindowText;
				return true;
			}

			// is there an exact match?
			int exactIndex = comboBox.FindStringExact(txt, 0);
			// FindStringExact ignores case, so "abc" matches an item "ABC".
			if (exactIndex >= 0) {
				comboBox.ForeColor = SystemColors.WindowText;
				return true;
			}

			// There is definitely no match.  Color it red:
			comboBox.ForeColor = Color.Red;
			return false;
		}

		/// <summary>
		/// The handlers are static, so they are removed here when the box goes away.
		/// </summary>
		private static void comboBox_Disposed(object sender, EventArgs e) {
			ComboBox cb = (ComboBox)sender;
			cb.Disposed -= comboBox_Disposed;
			cb.TextChanged -= comboBox_TextChanged;
			cb.DropDown -= comboBox_DropDown;
			cb.DropDownClosed -= comboBox_DropDownClosed;
		}

		private static void comboBox_DropDownClosed(object sender, EventArgs e) {
			// The drop-down handler reset the colour to normal, so the text is checked again once
			// the list closes.
			comboBox_TextChanged(sender, e);
		}

		private static void comboBox_DropDown(object sender, EventArgs e) {
			// While the drop-down portion of the combobox is open, show the text in the normal color:
			((ComboBox)sender).ForeColor = SystemColors.WindowText;
		}

		private static void comboBox_TextChanged(object sender, EventArgs e) {
			ValidateText((ComboBox)sender);
		}
	}
}
