/*
 * Turns on a control's protected DoubleBuffered property through reflection, except in terminal
 * server sessions.
 */
using System.Windows.Forms;
using System.Web;
using System.Reflection;

namespace GalnoBex.Controls
{
	public static class ControlHelper
	{
		public static void SetDoubleBuffered(this Control c)
		{
			//Taxes: Remote Desktop Connection and painting
			//http://blogs.msdn.com/oldnewthing/archive/2006/01/03/508694.aspx
			if (SystemInformation.TerminalServerSession) return;

			// DoubleBuffered is protected on Control, so it needs NonPublic and Instance lookup
			// flags.
			PropertyInfo aProp =
				  typeof(System.Windows.Forms.Control).GetProperty(
				        "DoubleBuffered",
				        BindingFlags.NonPublic |
				        BindingFlags.Instance);

			aProp.SetValue(c, true, null);
		}
	}
}
