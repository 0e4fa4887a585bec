using System;
using System.Drawing;
using System.IO;
using System.Text;

namespace Alravik.VisualCasino.BL
{
	/// <summary>
	/// Decodes base64 content taken from MHT sections. Line breaks in the text are allowed.
	/// </summary>
	public static class Base64Helper
	{
		public static byte[] FromBase64String(StringBuilder base64)
		{
			return Convert.FromBase64String(base64.ToString());
		}

		public static MemoryStream StreamFromBase64String(StringBuilder base64)
		{
			return new MemoryStream(FromBase64String(base64));
		}

		/// <summary>
		/// The stream stays open for the image's lifetime, as GDI+ requires.
		/// </summary>
		public static Image ImageFromBase64String(StringBuilder base64)
		{
			return Image.FromStream(StreamFromBase64String(base64));
		}
	}
}
