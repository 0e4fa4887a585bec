/*
 * Tracks modeless child forms keyed by FormIdentifier in an insertion-ordered dictionary. Each is
 * shown as a topmost window owned by the home form, and an already tracked form is reused when
 * another instance with the same key is shown. Show attaches handlers to new forms: AfterClose
 * removes and disposes the form and raises FormClosed then FormRemoved, while AfterUpdate is
 * passed on as FormUpdated. Cascade and Tile walk the dictionary by index to arrange the forms on
 * screen. Activating the home form minimizes every tracked form unless the manager showed or
 * arranged a form within the last 500 ms, as recorded in lastActiveWindowTime.
 */
using System.Collections.Specialized;
using GalnoBex.Win32;

namespace GalnoBex.Forms
{
    public class ModelessFormManager
    {
        /// <summary>
        /// Insertion order matters: Cascade and Tile position forms by their index here, and
        /// RenameForm moves an entry to the end.
        /// </summary>
        public OrderedDictionary Forms
        {
            get { return forms; }
        }
        public List<IModeless> ClosedForms
        {
            get { return closedForms; }
        }
        event EventHandler? formClosed;
        event EventHandler? formUpdated;
        public event EventHandler? FormClosed
        {
            add
            {
                formClosed += value;
            }
            remove
            {
                formClosed -= value;
            }
        }
        public event EventHandler? FormUpdated
        {
            add
            {
                formUpdated += value;
            }
            remove
            {
                formUpdated -= value;
            }
        }
        /// <summary>
        /// FormClosed and FormUpdated pass the form as sender, while FormAdded and FormRemoved pass
        /// the manager.
        /// </summary>
        void DoFormClosed(IModeless form)
        {
            if (formClosed != null)
            {
                formClosed(form, EventArgs.Empty);
            }
        }
        void DoFormUpdated(IModeless form)
        {
            if (formUpdated != null)
            {
                formUpdated(form, EventArgs.Empty);
            }
        }
        event EventHandler? formAdded;
        public event EventHandler? FormAdded
        {
            add
            {
                formAdded += value;
            }
            remove
            {
                formAdded -= value;
            }
        }
        event EventHandler? formRemoved;
        public event EventHandler? FormRemoved
        {
            add
            {
                formRemoved += value;
            }
            remove
            {
                formRemoved -= value;
            }
        }
        void DoFormRemoved()
        {
            if (formRemoved != null)
            {
                formRemoved(this, EventArgs.Empty);
            }
        }
        void DoFormAdded()
        {
            if (formAdded != null)
            {
                formAdded(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Keys are FormIdentifier values, and values are the IModeless forms.
        /// </summary>
        OrderedDictionary forms = new OrderedDictionary();
        List<IModeless> closedForms = new List<IModeless>();
        DateTime lastBreak = DateTime.Now;
        Form? homeForm = null;
        /// <summary>
        /// Set whenever the manager shows or arranges a form; homeForm_Activated ignores
        /// activations within 500 ms of it.
        /// </summary>
        DateTime lastActiveWindowTime = DateTime.MinValue;
        IModeless? LastOpened = null;
        public ModelessFormManager(Form? homeForm)
        {
            this.homeForm = homeForm;
            // Activating the home form minimizes the tracked forms; see homeForm_Activated.
            this.homeForm.Activated += new EventHandler(homeForm_Activated);
        }
        /// <summary>
        /// When a form with the same FormIdentifier is already tracked, the tracked one is shown
        /// instead, and a different passed instance is disposed. Callers must use the return value.
        /// </summary>
        public IModeless Show(IModeless formToShow)
        {
            IModeless retVal = formToShow;
            Form form = (System.Windows.Forms.Form)formToShow;

            // A tracked key wins over the passed instance: a different instance with the same
            // identifier is disposed, and the tracked form is shown and returned instead, so
            // handlers are attached only once per key.
            if (forms.Contains(formToShow.FormIdentifier))
            {
                if (!ReferenceEquals(forms[formToShow.FormIdentifier], formToShow))
                {
                    form.Dispose();
                }
                retVal = (IModeless)forms[formToShow.FormIdentifier]!;
                form = (Form)retVal;
            }
            else
            {
                // Only newly tracked forms get handlers, so each form is subscribed once; its
                // AfterClose handler later removes it from tracking.
                formToShow.AfterClose += new EventHandler(formToShow_AfterClose);
                formToShow.AfterUpdate += new EventHandler(formToShow_AfterUpdate);
                form.Resize += new EventHandler(form_Resize);
                forms.Add(retVal.FormIdentifier, retVal);
                DoFormAdded();
            }

            LastOpened = formToShow;
            if (!form.Visible)
            {
                // The form is shown with homeForm as its owner.
                form.Show(homeForm);
            }
            // Stamped so that a home-form activation within 500 ms does not minimize the form just
            // shown.
            lastActiveWindowTime = DateTime.Now;
            form.WindowState = FormWindowState.Normal;
            form.ShowInTaskbar = false;
            form.TopMost = true;
            form.BringToFront();
            return retVal;
        }

        void form_Resize(object? sender, EventArgs e)
        {
            Form form = (Form)sender!;
            // Minimizing a tracked form starts FlashWindow on it; any other resize, including a
            // restore, stops it.
            if (form.WindowState == FormWindowState.Minimized)
            {
                FlashWindow.Start(form);
                return;
            }
            FlashWindow.Stop(form);
        }
        void formToShow_AfterUpdate(object? sender, EventArgs e)
        {
            DoFormUpdated((IModeless)sender!);
        }

        void formToShow_AfterClose(object? sender, EventArgs e)
        {
            IModeless value = (IModeless)sender!;
            Form form = (Form)value;
            // FormClosed is raised before removal, so its handlers still find the form in Forms;
            // FormRemoved comes only after removal and disposal.
            DoFormClosed(value);
            if (LastOpened == value)
            {
                LastOpened = null;
            }
            // Removal goes by the form's own FormIdentifier, which must match its dictionary key
            // for the entry to be removed.
            Forms.Remove(value.FormIdentifier);
            form.Dispose();
            DoFormRemoved();
        }
        public void CloseAll()
        {
            // The forms are copied into a list first, so closing them, which can remove entries
            // through the AfterClose handler, does not change the dictionary while it is being
            // enumerated.
            List<Form> formsList = new List<Form>();
            foreach (IModeless form in Forms.Values)
            {
                formsList.Add((Form)form);
            }
            foreach (Form form in formsList)
            {
                form.BringToFront();
                form.Close();
            }
        }
        /// <summary>
        /// Each run of diagonally stacked forms starts at y = 0 and at x = 0, 30, 60, 90, then 0
        /// again; each call to the overload moves index past the forms it placed.
        /// </summary>
        public void Cascade()
        {
            int index = 0;
            int startPointOffset = 0;
            while (index < forms.Count)
            {
                Cascade(startPointOffset, 0, ref index);
                startPointOffset += 30;
                if (startPointOffset > 90)
                {
                    startPointOffset = 0;
                }
            }
        }

        void Cascade(int startX, int startY, ref int index)
        {
            int x = startX;
            int y = startY;
            // The first form of a run is always placed, so every run advances index by at least
            // one and the outer loop ends.
            bool isFirst = true;
            while (index < forms.Count)
            {
                Form form = (Form)forms[index]!;
                Rectangle screenBounds = GetScreen(form);

                if (!form.Visible)
                {
                    form.Show(homeForm);
                }
                lastActiveWindowTime = DateTime.Now;
                form.WindowState = FormWindowState.Normal;
                form.BringToFront();

                form.Location = new Point(x, y);
                // A form that would cross the right or bottom screen edge ends the run without
                // advancing index, so the next run places it again at that run's start.
                if (form.Location.X + form.Width > screenBounds.Right && !isFirst)
                {
                    return;
                }
                if (form.Location.Y + form.Height > screenBounds.Bottom && !isFirst)
                {
                    return;
                }
                // Each following form is offset 30 pixels right and 30 down.
                x += 30;
                y += 30;
                isFirst = false;
                index++;
            }
        }
        public Rectangle GetScreen(Form form)
        {
            // These are the full bounds of the screen holding the form, not its working area.
            return Screen.FromControl(form).Bounds;
        }
        public void Tile()
        {
            int x = 0;
            int y = 0;
            bool isFirst = true;

            // Forms are laid out left to right in rows. A form that would pass the right edge
            // starts a new row lowered by its own height. Once more than half a form would fall
            // below the bottom, placement restarts at (0,0) and overlaps the earlier forms.
            for (int index = 0; index < forms.Count; index++)
            {
                Form form = (Form)forms[index]!;
                Rectangle screenBounds = GetScreen(form);
                if (x + form.Width > screenBounds.Right && !isFirst)
                {
                    x = 0;
                    y += form.Height;
                }
                if (y + form.Height / 2 > screenBounds.Bottom && !isFirst)
                {
                    x = 0;
                    y = 0;
                }

                if (!form.Visible)
                {
                    form.Show(homeForm);
                }
                lastActiveWindowTime = DateTime.Now;
                form.WindowState = FormWindowState.Normal;
                form.BringToFront();

                form.Location = new Point(x, y);
                x += form.Width;
                isFirst = false;
            }
        }

        public void RenameForm(string oldFormIdentifier, string newFormIdentifier)
        {
            // Only the dictionary key changes, and the entry moves to the end of the order. The
            // form's own FormIdentifier is untouched, and formToShow_AfterClose uses it to remove
            // the entry.
            object? form = forms[oldFormIdentifier];
            Forms.Remove(oldFormIdentifier);
            forms.Add(newFormIdentifier, form);
        }

        public void ShowHome()
        {
            // With no home form, only LastOpened is cleared; otherwise the home form is brought
            // forward and every tracked form is minimized.
            LastOpened = null;
            if (homeForm == null)
            {
                return;
            }
            homeForm.BringToFront();
            foreach (object? child in Forms.Values)
            {
                ((Form)child!).WindowState = FormWindowState.Minimized;
            }
        }

        void homeForm_Activated(object? sender, EventArgs e)
        {
            Form activeForm = Form.ActiveForm!;
            if (DateTime.Now.Subtract(lastBreak).TotalSeconds > 10)
            {
                lastBreak = DateTime.Now;
            }
            // Activations within 500 ms of the manager showing or arranging a form are ignored, so
            // those forms are not minimized right away.
            if (DateTime.Now.Subtract(lastActiveWindowTime).TotalMilliseconds < 500)
            {
                return;
            }
            homeForm!.BringToFront();
            foreach (object? child in Forms.Values)
            {
                ((Form)child!).WindowState = FormWindowState.Minimized;
            }
        }
    }
}
