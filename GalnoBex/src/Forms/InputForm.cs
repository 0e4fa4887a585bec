/*
 * Shows a modal single-line text prompt whose caption and label both show the given title,
 * prefilled with the caller's value. The designer wires Enter to OK and Escape to Cancel. Only on
 * OK is the edited, trimmed text written back through the ref parameter. The dialog result is
 * returned in either case.
 */
using System;
using System.Windows.Forms;

namespace GalnoBex.Forms
{
    public partial class InputForm : Form
    {
        public InputForm()
        {
            InitializeComponent();
        }

        static public DialogResult GetInput(string title, ref string input)
        {
            DialogResult ret;            

            using (InputForm inputForm = new InputForm())
            {
                inputForm.labelTitle.Text = title;
                inputForm.Text = title;
                inputForm.textBoxInput.Text = input;

                inputForm.ShowIcon = false;
                inputForm.ShowInTaskbar = false;
                inputForm.StartPosition = FormStartPosition.CenterScreen;

                ret = inputForm.ShowDialog();

                if (ret == DialogResult.OK)
                {
                    input = inputForm.textBoxInput.Text.Trim();
                }                
            }

            return ret;
        }
    }
}
