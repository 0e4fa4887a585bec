/*
 * Hosts one registered snap-in control at a time in a content control and keeps back and forward
 * history like a browser. controlStack and objectStack are parallel lists of the shown controls
 * and the objects passed with them, and stackPointer marks the current entry. Show hides the
 * current snap-in first; one implementing IPreventClose can refuse, which aborts the switch.
 * IShowNotify snap-ins are told before and after they are shown. ChangedView events from snap-ins
 * are raised again as this console's ChangedView, with CurrentView copied over.
 */
namespace GalnoBex.Forms
{
    public class SnapInConsole : IChangeView
    {
        Control contentControl = new Control();
        List<Control> snapInList = new List<Control>();
        /// <summary>
        /// Index of the current history entry; it is -1 until the first entry is pushed.
        /// </summary>
        int stackPointer = -1;
        Control? currentSnapInForm = null;
        List<Control> controlStack = new List<Control>();
        List<object?> objectStack = new List<object?>();
        public object? CurrentObject
        {
            // Valid only after at least one Show that pushed an entry; while stackPointer is -1
            // the list indexer throws.
            get { return objectStack[stackPointer]; }
        }
        public SnapInConsole(Control mainContentControl)
        {
            contentControl = mainContentControl;
        }
        public void AddSnapIn(Control snapInForm)
        {
            // Registering the same control twice is ignored, which also keeps ChangedView from
            // being subscribed twice.
            if (snapInList.Contains(snapInForm))
            {
                return;
            }
            snapInList.Add(snapInForm);
            if (snapInForm is IChangeView)
            {
                ((IChangeView)snapInForm).ChangedView += changeView_ChangedView;
            }
        }

        void changeView_ChangedView(object? sender, EventArgs e)
        {
            if (sender is IChangeView)
            {
                IChangeView changeView = (IChangeView)sender;
                DoChangedView(changeView);
            }
        }

        public void RemoveSnapIn(Form snapInForm)
        {
            // This only unregisters the form; its history entries remain, and Show returns false
            // for them once the form is no longer registered.
            snapInList.Remove(snapInForm);
        }
        public void Clear()
        {
            snapInList.Clear();
        }
        public bool Show(Control snapInForm)
        {
            return Show(snapInForm, true, null);
        }
        public bool Show(Control snapInForm, object? genericObject)
        {
            return Show(snapInForm, true, genericObject);
        }
        public bool Show(Control snapInForm, bool addToStack, object? genericObject)
        {
            // Showing the current snap-in again only repeats AfterShow and leaves the history
            // alone.
            if (snapInForm == currentSnapInForm)
            {
                if(snapInForm is IShowNotify)
                {
                    ((IShowNotify)snapInForm).AfterShow();
                }
                return true;
            }
            if (!snapInList.Contains(snapInForm))
            {
                return false;
            }

            if(currentSnapInForm != null)
            {
                // If the current snap-in refuses to hide, nothing changes and false is returned.
                if(!HideSnapIn(currentSnapInForm))
                {
                    return false;
                }
            }
            currentSnapInForm = snapInForm;
            ShowSnapIn(snapInForm);
            if (addToStack)
            {
                // Showing after going back discards the forward entries before pushing; with
                // [A,B,C] and stackPointer 0, Show(D) removes B and C and leaves [A,D] with
                // stackPointer 1.
                if (!IsEmpty())
                {
                    if (!IsLast())
                    {
                        controlStack.RemoveRange(stackPointer + 1, controlStack.Count - 1 - stackPointer);
                        objectStack.RemoveRange(stackPointer + 1, objectStack.Count - 1 - stackPointer);
                    }
                }
                controlStack.Add(snapInForm);
                objectStack.Add(genericObject);
                stackPointer = controlStack.Count - 1;
            }
            return true;
        }
        /// <summary>
        /// currentSnapInForm is cleared only if the hidden form was the current one; the history is
        /// not changed.
        /// </summary>
        public bool Hide(Form snapInForm)
        {
            bool hidden = HideSnapIn(snapInForm);
            if (hidden && snapInForm == currentSnapInForm)
            {
                currentSnapInForm = null;
            }
            return hidden;
        }
        public bool Hide()
        {
            // Returns false when nothing is shown or when the current snap-in refuses to hide.
            bool hidden = HideSnapIn(currentSnapInForm);
            if (hidden)
            {
                currentSnapInForm = null;
            }
            return hidden;
        }
        private void ShowSnapIn(Control snapInControl)
        {
            if (snapInControl is Form)
            {
                Form childForm = (Form)snapInControl;
                // Embeds a form as SimpleSnapIn.ShowSnapIn does, but without copying the back
                // color.
                childForm.TopLevel = false;
                childForm.FormBorderStyle = FormBorderStyle.None;
                childForm.WindowState = FormWindowState.Normal;
            }
            snapInControl.Dock = DockStyle.Fill;
            snapInControl.Parent = contentControl;

            IShowNotify? notifyControl = null;
            if(snapInControl is IShowNotify)
            {
                notifyControl = (IShowNotify)snapInControl;
            }
            if(notifyControl != null)
            {
                // BeforeShow runs after the control is parented but before it becomes visible, and
                // AfterShow runs once it is shown.
                notifyControl.BeforeShow();
            }
            snapInControl.Show();
            if(notifyControl != null)
            {
                notifyControl.AfterShow();
            }
        }

        private bool HideSnapIn(Control? snapInForm)
        {
            if (snapInForm == null)
            {
                return false;
            }
            if (snapInForm is IPreventClose)
            {
                IPreventClose preventDlg = (IPreventClose)snapInForm;
                if(!preventDlg.CanClose())
                {
                    return false;
                }
            }
            snapInForm.Hide();
            // Clearing Parent detaches the control from contentControl.
            snapInForm.Parent = null;
            return true;
        }

        public bool IsFirst()
        {
            return stackPointer == 0;
        }

        public bool IsLast()
        {
            return stackPointer == controlStack.Count - 1;
        }

        public bool IsEmpty()
        {
            return controlStack.Count == 0;
        }

        public void GoBack()
        {
            // Moving through history pushes nothing, and stackPointer changes only if the target
            // could be shown, so a refusal from the current snap-in leaves the position as it was.
            // The object stored for that entry stays in objectStack.
            if (stackPointer > 0 && Show(controlStack[stackPointer - 1], false, null))
            {
                stackPointer--;
            }
        }

        public void GoForward()
        {
            if (!IsLast() && Show(controlStack[stackPointer + 1], false, null))
            {
                stackPointer++;
            }
        }
        public void ChangeView(string p)
        {
            if(currentSnapInForm is IChangeView)
            {
                ((IChangeView)currentSnapInForm).ChangeView(p);
            }
        }
        string currentView = "";
        public string CurrentView
        {
            get { return currentView; }
        }

        void DoChangedView(IChangeView view)
        {
            // The view name comes from the snap-in that raised the event, which need not be the
            // current one.
            currentView = view.CurrentView!;
            if(ChangedView != null)
            {
                ChangedView(this, EventArgs.Empty);
            }
        }
        public event EventHandler? ChangedView;
    }
}
