using System.Security.Principal;

namespace GalnoBex.Security
{
    public class Security
    {
        /// <summary>
        /// Returns if we are currently running as an Administrator
        /// </summary>
        /// <returns>was this applciation started as an admin</returns>
        public static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);

            // Under UAC, an administrator's non-elevated process gets a filtered token, so this
            // returns false.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
