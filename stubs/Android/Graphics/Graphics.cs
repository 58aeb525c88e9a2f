// Stand-in for Android.Graphics (Color, PorterDuff) and Android.Graphics.Drawables (Drawable): values only, no drawing.
using System;

namespace Android.Graphics
{
	public partial struct Color : IEquatable<Color>
	{
		readonly int argb;

		public Color (int argb)
		{
			this.argb = argb;
		}

		public Color (int r, int g, int b) : this (255, r, g, b)
		{
		}

		public Color (int r, int g, int b, int a) : this ((a & 255) << 24 | (r & 255) << 16 | (g & 255) << 8 | (b & 255))
		{
		}

		public static Color Argb (int alpha, int red, int green, int blue)
		{
			return new Color (red, green, blue, alpha);
		}

		public static Color Rgb (int red, int green, int blue)
		{
			return new Color (red, green, blue);
		}

		public bool Equals (Color other)
		{
			return argb == other.argb;
		}

		public override bool Equals (object obj)
		{
			return obj is Color c && c.argb == argb;
		}

		public override int GetHashCode ()
		{
			return argb;
		}

		public override string ToString ()
		{
			return "#" + ((uint)argb).ToString ("X8");
		}

		public static Color Black { get { return new Color (unchecked((int)0xff000000)); } }
		public static Color SteelBlue { get { return new Color (unchecked((int)0xff4682b4)); } }
	}

	public partial class PorterDuff : Java.Lang.Object
	{
		public enum Mode
		{
			Clear,
			Src,
			Dst,
			SrcOver,
			DstOver,
			SrcIn,
			DstIn,
			SrcOut,
			DstOut,
			SrcAtop,
			DstAtop,
			Xor,
			Darken,
			Lighten,
			Multiply,
			Screen,
			Add,
			Overlay,
		}
	}
}

namespace Android.Graphics.Drawables
{
	public partial class Drawable : Java.Lang.Object
	{
		/// <summary>Resource id the drawable was loaded from (0 when none); kept for showing.</summary>
		public int ResourceId { get; set; }

		/// <summary>
		/// The body is empty, so the filter is dropped, unlike Android, which tints the drawable
		/// with the colour and mode whenever it is drawn.
		/// </summary>
		public void SetColorFilter (Color color, PorterDuff.Mode mode)
		{
		}
	}
}
