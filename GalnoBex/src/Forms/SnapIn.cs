/*
 * Provides a placeholder ISnapIn implementation plus extension helpers that manage a snap-in's
 * content control. SnapIn builds a bare Control on the first GetSnapIn call and keeps it until it
 * is reset. ResetSnapInControl disposes that control and then calls GetSnapIn, so a SnapIn gets a
 * new control at once. SnapInSelected passes the current control to SimpleSnapIn.ShowSnapIn to be
 * shown in a panel. Icons are solid colored squares whose size and color depend on the requested
 * IconSize.
 */
using GalnoBex.HtmlList.Interfaces;

using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GalnoBex.Forms
{
    public static class SnapInExtensions
    {
        public static void ResetSnapInControl(this ISnapIn snapIn)
        {
            if (!snapIn.IsSnapInNull)
            {
                snapIn.SnapInControl.Dispose();
                snapIn.SnapInControl = null;
            }

            // Runs even when no control existed, so after a reset a SnapIn always has a fresh
            // control. The returned control is not used here.
            snapIn.GetSnapIn();
        }

        public static void SnapInSelected(this ISnapIn snapIn, Panel pnlContent)
        {
            Control control = snapIn.SnapInControl;

            // Nothing is shown when the control has not been created yet, because this method does
            // not call GetSnapIn itself.
            if (control != null)
            {
                SimpleSnapIn.ShowSnapIn(control, pnlContent);
            }
        }
    }

    public class SnapIn 
        : ISnapIn
    {
        public static Image ResizeImage(Image original, IconSize size)
        {
            // 32 is the fallback for any IconSize not listed below. The result is always square,
            // so a non-square original is stretched; for example, 100x50 becomes 32x32 for Medium.
            int newSize = 32;

            switch(size)
            {
                case IconSize.Large:
                {
                    newSize = 64;
                    break;
                }
                case IconSize.Medium:
                {
                    newSize = 32;
                    break;
                }
                case IconSize.Small:
                {
                    newSize = 16;
                    break;
                }
                case IconSize.ExtraSmall:
                {
                    newSize = 8;
                    break;
                }
            }

            return new Bitmap(original, new Size(newSize, newSize));
        }

        /// <summary>
        /// The only constructor overwrites this value, so the initial text is never observed.
        /// </summary>
        private string title = "Fake Snap In";

        public SnapIn(string title)
        {
            this.title = title;
        }

        #region INavTree Members

        public string Title
        {
            get
            {
                return this.title;
            }
            set
            {
                this.title = value;
            }
        }

        public Image GetIcon(IconSize size)
        {
            // Unlisted sizes fall back to a 16-pixel blue square. The listed sizes map to Large 64
            // red, Medium 32 yellow, Small 16 green and ExtraSmall 8 pink.
            int newSize = 16;
            // The System.Drawing.Brushes members are shared objects, so they are not disposed
            // here.
            Brush brush = System.Drawing.Brushes.Blue;

            switch (size)
            {
                case IconSize.Large:
                {
                    newSize = 64;
                    brush = System.Drawing.Brushes.Red;
                    break;
                }
                case IconSize.Medium:
                {
                    newSize = 32;
                    brush = System.Drawing.Brushes.Yellow;
                    break;
                }
                case IconSize.Small:
                {
                    newSize = 16;
                    brush = System.Drawing.Brushes.Green;
                    break;
                }
                case IconSize.ExtraSmall:
                {
                    newSize = 8;
                    brush = System.Drawing.Brushes.Pink;
                    break;
                }
            }

            // Each call returns a new bitmap owned by the caller; only the Graphics used to paint
            // it is disposed here.
            Bitmap ret = new Bitmap(newSize, newSize);

            using (Graphics grfx = Graphics.FromImage(ret))
            {
                grfx.FillRectangle(brush, new Rectangle(0, 0, newSize, newSize));
            }

            return ret;
        }

        public Control GetSnapIn()
        {
            // Creates the control only when none is cached, so repeated calls return the same
            // instance until SnapInControl is set to null.
            if (this.snapInControl == null)
            {
                this.snapInControl = new Control();
            }

            return this.snapInControl;
        }

        Control snapInControl = null;

        public Control SnapInControl
        {
            get
            {
                return this.snapInControl;
            }
            set
            {
                this.snapInControl = value;
            }
        }

        public List<IMenu> GetChildMenus()
        {
            
            // Each call builds four new SnapIn objects with no controls yet, so children keep no
            // state between calls.
            return new List<IMenu>{new SnapIn("Child 1"), new SnapIn("Child 2"), new SnapIn("Child 3"), new SnapIn("Child 4")};
        }

        #endregion

        #region INavTree Members


        /// <summary>
        /// True until GetSnapIn runs or a control is assigned. ResetSnapInControl checks it to
        /// avoid disposing a missing control.
        /// </summary>
        public bool IsSnapInNull
        {
            get
            {
                return (this.snapInControl == null);
            }
        }

        #endregion

        #region IMenu Members

        /// <summary>
        /// Always true; this menu item can't be disabled.
        /// </summary>
        public bool Enabled
        {
            get { return true; }
        }

        #endregion
    }
}
