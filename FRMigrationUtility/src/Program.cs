using System;
using System.Windows.Forms;

namespace FRMigrationUtility;

/// <summary>
/// Logs in to the VisualCasino database first; the migration window opens only after a verified
/// connection.
/// </summary>
static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using var login = new LoginForm();
        if (login.ShowDialog() == DialogResult.OK)
        {
            Application.Run(new MigrationForm(login.ConnectionString));
        }
    }
}
