/*
 * Reports the running program's file path, taken from the current process's main module when one
 * is available.
 */
using System.Reflection;
using System.Diagnostics;
namespace Shim
{
    public class Application
    {

        public static string ExecutablePath
        {
            get
            {
                if (Process.GetCurrentProcess().MainModule != null)
                {
                    return Process.GetCurrentProcess().MainModule.FileName;
                }
                // Fallback for when the process exposes no main module.
                return Assembly.GetExecutingAssembly().Location;
            }
        }
    }
}
