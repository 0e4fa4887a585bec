/*
 * User control that shows either a drop-down list or a plain text box in the same docked space,
 * depending on whether InitValues received any items. GetSelectedValue reads from whichever one is
 * active and wraps free text in an ObjectHolder. ValueChanged fires when the list selection
 * changes or when Enter is pressed in the text box. While the text box has focus, the parent
 * form's AcceptButton is detached so Enter reaches the box, and it is restored on leave.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

namespace GalnoBex.Controls
{
    public class ComboTextBox : UserControl
    {
        /// <summary>
        /// True when list mode is active; it decides which control GetSelectedValue reads.
        /// </summary>
        private bool hasValues = false;
        private IButtonControl acceptButton;
        private IContainer components;
        private ComboBox comboBox;
        private TextBox textBox;
        
        // Raised when the user confirms a value
        public event EventHandler ValueChanged;
        private void DoValueChanged()
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }


        public ComboTextBox()
        {
            InitializeComponent();
        }

        public void InitValues(List<ObjectHolder> items, bool includeBlank, bool allowNew)
        {
            InitValues(items, true, includeBlank, allowNew);
        }
        /// <summary>
        /// The caller's list becomes the DataSource and is sorted and given a blank first entry in
        /// place, so the caller sees those changes.
        /// </summary>
        public void InitValues(List<ObjectHolder> items, bool sort, bool includeBlank, bool allowNew)
        {
            if (items.Count <= 0) {
                hasValues = false;
                comboBox.DataSource = null;
                comboBox.Text = "";
                textBox.Text = "";

                textBox.Visible = true;
                comboBox.Visible = false;
            } else {
                if (sort) {
                    items.Sort(ObjectHolder.GetComparer());
                }
                
                hasValues = true;
                if (includeBlank) {
                    items.Insert(0, new ObjectHolder("", ""));
                }
                comboBox.DataSource = items;
                comboBox.Text = "";

                comboBox.Visible = true;
                textBox.Visible = false;
                textBox.Text = "";

                comboBox.InitAutoComplete(allowNew);
            }
        }

        public ObjectHolder GetSelectedValue()
        {
            if (hasValues) {
                // With no ValueMember set, SelectedValue is the bound item itself; null (no
                // selection) yields an empty holder.
                if (comboBox.SelectedValue == null) {
                    return new ObjectHolder("", "");
                } else {
                    return (ObjectHolder)comboBox.SelectedValue;
                }
            } else {
                return new ObjectHolder(textBox.Text, textBox.Text);
            }
        }

        private void textBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // 13 is carriage return, the Enter key.
            if (e.KeyChar == (char)13)
            {
                DoValueChanged();
            }
        }

        private void comboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            DoValueChanged();
        }

        private void textBox_Enter(object sender, EventArgs e)
        {
            // set the accept button of the form to be null so we can enter return characters
            if (ParentForm == null) {
                return;
            }

            if (ParentForm.AcceptButton != null)
            {
                // Remembered so textBox_Leave can put it back.
                acceptButton = ParentForm.AcceptButton;
                ParentForm.AcceptButton = null;
            }
        }

        private void textBox_Leave(object sender, EventArgs e)
        {
            if (ParentForm == null) {
                return;
            }

            if (acceptButton != null)
            {
                ParentForm.AcceptButton = acceptButton;
            }
        }

        /// <summary>
        /// Widens the drop-down to fit the widest item text, never narrowing it, and adds room for
        /// a scroll bar when there are more items than MaxDropDownItems. For example, width 150,
        /// widest text 180 px and 12 items with MaxDropDownItems 8 gives 180 plus the scroll bar
        /// width. Any exception, such as a non-ObjectHolder item, leaves the width as it was.
        /// </summary>
        private void comboBox_DropDown(object sender, EventArgs e)
        {
            try
            {
                ComboBox combo = (ComboBox)sender;

                int width = combo.DropDownWidth;
                Graphics g = combo.CreateGraphics();
                Font font = combo.Font;
                int vertScrollBarWidth = (combo.Items.Count > combo.MaxDropDownItems) ?
                    SystemInformation.VerticalScrollBarWidth : 0;

                int newWidth;
                foreach (ObjectHolder s in ((ComboBox)sender).Items)
                {
                    newWidth = (int)g.MeasureString(s.ToDisplay(), font).Width + vertScrollBarWidth;
                    if (width < newWidth)
                    {
                        width = newWidth;
                    }
                }

                combo.DropDownWidth = width;
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            comboBox = new ComboBox();
            textBox = new TextBox();
            SuspendLayout();
            //
            // comboBox
            //
            comboBox.Dock = DockStyle.Fill;
            comboBox.FormattingEnabled = true;
            comboBox.Location = new Point(0, 0);
            comboBox.Name = "comboBox";
            comboBox.Size = new Size(150, 21);
            comboBox.TabIndex = 0;
            comboBox.DropDown += comboBox_DropDown;
            comboBox.SelectedIndexChanged += comboBox_SelectedIndexChanged;
            //
            // textBox
            //
            textBox.AcceptsReturn = true;
            textBox.Dock = DockStyle.Fill;
            textBox.Location = new Point(0, 0);
            textBox.Name = "textBox";
            textBox.Size = new Size(150, 20);
            textBox.TabIndex = 1;
            textBox.Enter += textBox_Enter;
            textBox.KeyPress += textBox_KeyPress;
            textBox.Leave += textBox_Leave;
            //
            // ComboTextBox
            //
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            AutoSize = true;
            Controls.Add(comboBox);
            Controls.Add(textBox);
            Name = "ComboTextBox";
            Size = new Size(150, 21);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
