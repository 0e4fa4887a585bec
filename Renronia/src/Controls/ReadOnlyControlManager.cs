using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Renronia.Controls
{
    /// <summary>
    /// Keeps one ReadOnlyControl entry per control. Lookups compare controls by reference and are
    /// linear in the count.
    /// </summary>
    public class ReadOnlyControlManager : IDisposable
    {
        List<ReadOnlyControl> controls = new List<ReadOnlyControl>();

        public int ReadOnlyControlCount => controls.Count;

        private ReadOnlyControlMode readOnlyControlMode;

        public ReadOnlyControlMode ReadOnlyControlMode
        {
            get => readOnlyControlMode;
            set
            {
                // The new mode is pushed to every registered entry. SetReadOnly can later give a
                // single entry its own mode.
                readOnlyControlMode = value;
                foreach (ReadOnlyControl item in controls)
                    item.Mode = value;
            }
        }

        /// <summary>
        /// Gets a read only control.
        /// </summary>
        /// <param name="index">Index of control.</param>
        public ReadOnlyControl GetReadOnlyControl(int index) => controls[index];

        /// <summary>
        /// Gets a read only control.
        /// </summary>
        /// <param name="control">Control.</param>
        public ReadOnlyControl GetReadOnlyControl(Control control)
        {
            // Stays null when the control is not registered.
            ReadOnlyControl rtnRO = null;
            foreach (ReadOnlyControl ro in controls)
            {
                if (ro.Control == control)
                {
                    rtnRO = ro;
                    break;
                }
            }
            return rtnRO;
        }

        /// <summary>
        /// Adds a control.
        /// </summary>
        /// <param name="control">Control to add.</param>
        public ReadOnlyControl AddControl(Control control, bool forceUseMultiLineTextBox)
        {
            // For a control that is already registered, the existing entry is returned unchanged
            // and forceUseMultiLineTextBox is ignored.
            ReadOnlyControl rtnRO = GetReadOnlyControl(control);
            if (rtnRO == null)
            {
                // Adding control
                rtnRO = new ReadOnlyControl
                {
                    ForceUseMultiLineTextBox = forceUseMultiLineTextBox,
                    Control = control
                };
                controls.Add(rtnRO);
            }
            return rtnRO;
        }

        /// <summary>
        /// Removes a read only control.
        /// </summary>
        /// <param name="index">Index of control.</param>
        public void RemoveReadOnlyControl(int index) => controls.RemoveAt(index);

        /// <summary>
        /// Removes a read only control.
        /// </summary>
        /// <param name="control">Control to remove.</param>
        public void RemoveReadOnlyControl(Control control)
        {
            // Keeps looking up and removing until no entry matches, so duplicates are all removed.
            // For an unregistered control this does nothing.
            for (ReadOnlyControl ro = GetReadOnlyControl(control); ro != null; ro = GetReadOnlyControl(control))
            {
                controls.Remove(ro);
            }
        }

        /// <summary>
        /// Sets a control to read only.
        /// </summary>
        /// <param name="control">Control to set.</param>
        /// <param name="readOnly">Read only.</param>
        /// <param name="readOnlyText">Text displayed if control is read only.</param>
        public void SetReadOnly(Control control, bool readOnly, string readOnlyText, ReadOnlyControlMode mode)
        {
            SetReadOnly(control, readOnly, readOnlyText, mode, false);
        }
        /// <summary>
        /// Sets a control to read only.
        /// </summary>
        /// <param name="control">Control to set.</param>
        /// <param name="readOnly">Read only.</param>
        /// <param name="readOnlyText">Text displayed if control is read only.</param>
        public void SetReadOnly(Control control, bool readOnly, string readOnlyText, ReadOnlyControlMode mode,
            bool forceMultiLineTextBox)
        {
            // Only a newly added entry takes forceMultiLineTextBox. An existing entry keeps its
            // own multiline choice.
            ReadOnlyControl ro = GetReadOnlyControl(control);
            if (ro == null)
            {
                // Adding control
                ro = AddControl(control, forceMultiLineTextBox);
            }
            ro.Mode = mode;
            ro.ReadOnly = readOnly;
            // The text box content is replaced on every call, even when readOnly is false.
            ro.TextBox.Text = readOnlyText;
        }

        /// <summary>
        /// Returns true if control is read only.
        /// </summary>
        /// <param name="control">Control to look for.</param>
        /// <returns>True if read only.</returns>
        public bool IsReadOnly(Control control)
        {
            ReadOnlyControl ro = GetReadOnlyControl(control);
            // A control that is not registered counts as not read-only.
            return ro != null && ro.ReadOnly;
        }

        /// <summary>
        /// Disposes.
        /// </summary>
        public void Dispose()
        {
            // Disposes every entry and empties the list, leaving ReadOnlyControlCount at zero.
            foreach (ReadOnlyControl item in controls)
                item.Dispose();
            controls.Clear();
        }
    }
}
