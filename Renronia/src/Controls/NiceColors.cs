/*
 * Ten fixed opaque colours as static read-only fields, Color0 to Color9; Color.FromArgb with three
 * components gives full alpha. Because they are readonly fields and not constants, each is created
 * once, when the class is first used.
 */
using System.Drawing;

namespace Renronia.Controls
{
	public static class NiceColors
	{
		public static readonly Color Color0 = Color.FromArgb(255, 204, 204);
		public static readonly Color Color1 = Color.FromArgb(166, 202, 240);
		public static readonly Color Color2 = Color.FromArgb(204, 255, 153);
		public static readonly Color Color3 = Color.FromArgb(239, 214, 198);
		public static readonly Color Color4 = Color.FromArgb(255, 204, 153);
		public static readonly Color Color5 = Color.FromArgb(204, 236, 255);
		public static readonly Color Color6 = Color.FromArgb(204, 204, 153);
		public static readonly Color Color7 = Color.FromArgb(221, 221, 221);
		public static readonly Color Color8 = Color.FromArgb(153, 255, 204);
		public static readonly Color Color9 = Color.FromArgb(255, 255, 153);
	}
}
