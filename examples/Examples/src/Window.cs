using System.Windows.Forms;

namespace Alravik.Examples
{
    /// <summary>Shows a form and runs one step a second on its UI thread; the form closes after the last step.</summary>
    public static class Window
    {
        public static void Show(Form form, params Action[] steps)
        {
            int next = 0;
            var timer = new System.Windows.Forms.Timer { Interval = 1000 };
            timer.Tick += (sender, e) =>
            {
                if (next < steps.Length)
                    steps[next++]();
                else
                {
                    timer.Stop();
                    form.Close();
                }
            };
            form.Shown += (sender, e) => timer.Start();
            Application.Run(form);
            timer.Dispose();
        }

        /// <summary>The control and every control inside it.</summary>
        public static IEnumerable<Control> All(Control control)
        {
            return new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(All));
        }
    }
}
