// Stand-in for FastColoredTextBox (FastColoredTextBoxNS), the syntax-highlighting text box.
// Only the base class is used (HighlightTextbox derives from it): a plain multi-line text box.
using System.Windows.Forms;

namespace FastColoredTextBoxNS
{
    public class FastColoredTextBox : TextBox
    {
        public FastColoredTextBox()
        {
            Multiline = true;
            ScrollBars = ScrollBars.Both;
            WordWrap = false;
        }
    }
}
