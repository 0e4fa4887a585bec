/*
 * Reports whether the application is still running: a private singleton, built by the static
 * initializer, subscribes to Application.ThreadExit, and the first such event sets the flag that
 * IsAppRunning reads to false for good.
 */
using System;
using System.Windows.Forms;

namespace GalnoBex.Utils
{
    public class ApplicationHelper
    {
        private static ApplicationHelper appHelper = new ApplicationHelper();

        private bool isAppRunning = true;
        public static bool IsAppRunning
        {
            get
            {
                return appHelper.isAppRunning;
            }
        }

        private ApplicationHelper()
        {
            System.Windows.Forms.Application.ThreadExit += new EventHandler(Application_ThreadExit);
        }

        private void Application_ThreadExit(object sender, EventArgs e)
        {
            isAppRunning = false;
        }
    }//class
}
