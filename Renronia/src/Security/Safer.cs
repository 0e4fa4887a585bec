using System.Data.Common;
using System.Data.SqlClient;
using Microsoft.Win32;

namespace Renronia.Security
{
	/// <summary>
	/// Summary description for Safer.
	/// </summary>
	public class Safer
	{
		/// <summary>
		/// Holds no state; constructing it has no effect.
		/// </summary>
		public Safer()
		{
		}
	}
}
