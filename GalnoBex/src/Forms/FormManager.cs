/*
 * Keeps at most one open form per name chosen by the caller. Opening a name that is already open
 * shows the existing form again instead of creating a new one. Each new form is stored in a shared
 * dictionary and gets a FormClosed handler. That handler removes the entry and disposes the form,
 * so the next open under that name builds a fresh instance. Both OpenForm overloads end in Show,
 * which makes the form a visible top-level window and raises it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GalnoBex.Forms
{
    public class FormManager
    {
        private Dictionary<string, Form> openForms = new Dictionary<string, Form>();

        public FormManager()
        {
        }

        public void OpenForm<T>(string formName) where T : Form, new()
        {
            Form form;

            // If the name is already registered, the stored form is reused even when it is of a
            // different type than T.
            if (!this.openForms.ContainsKey(formName))
            {
                form = Activator.CreateInstance<T>();
                this.openForms.Add(formName, form);
                form.FormClosed += new FormClosedEventHandler(form_FormClosed);
            }
            else
            {
                form = this.openForms[formName];
            }
            Show(form);
        }

        public void OpenForm<T>(string formName, Type[] constructorTypeSignature, object[] constructorParameters) where T : Form, new()
        {
            Form form;

            if (!this.openForms.ContainsKey(formName))
            {
                // Looks up a public constructor matching the given types. GetConstructor returns
                // null when none matches, so Invoke then throws.
                form = (T)typeof(T).GetConstructor(constructorTypeSignature).Invoke(constructorParameters);
                this.openForms.Add(formName, form);
                form.FormClosed += new FormClosedEventHandler(form_FormClosed);
            }
            else
            {
                form = this.openForms[formName];
            }
            Show(form);
        }

        private void Show(Form form)
        {
            // Clears any parent so the form shows as a top-level window with its own taskbar entry
            // and icon, then brings it in front of other windows.
            form.Parent = null;
            form.ShowInTaskbar = true;
            form.ShowIcon = true;
            form.Show();
            form.BringToFront();
        }

        private void form_FormClosed(object sender, FormClosedEventArgs e)
        {
            Form form = (Form)sender;

            if (this.openForms.ContainsValue(form))
            {
                string key = "";

                // The dictionary is keyed by name, so the name belonging to this form is found by
                // a linear scan.
                foreach (string formName in this.openForms.Keys)
                {
                    if (this.openForms[formName] == form)
                    {
                        key = formName;
                    }
                }

                this.openForms.Remove(key);
            }

            // A disposed form can't be shown again; removing it from the dictionary above lets the
            // next OpenForm create a new one.
            form.Dispose();
        }

    }
}
