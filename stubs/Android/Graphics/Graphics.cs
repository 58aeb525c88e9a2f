// Stand-in for Android.Graphics (Color, PorterDuff) and Android.Graphics.Drawables (Drawable, ColorDrawable): values only, no drawing.
using System;
using System.Globalization;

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

		public byte A { get { return (byte)(argb >> 24); } }
		public byte R { get { return (byte)(argb >> 16); } }
		public byte G { get { return (byte)(argb >> 8); } }
		public byte B { get { return (byte)argb; } }

		public int ToArgb ()
		{
			return argb;
		}

		public static Color Argb (int alpha, int red, int green, int blue)
		{
			return new Color (red, green, blue, alpha);
		}

		public static Color Rgb (int red, int green, int blue)
		{
			return new Color (red, green, blue);
		}

		/// <summary>"#RRGGBB", "#AARRGGBB" or a colour name.</summary>
		public static Color ParseColor (string colorString)
		{
			if (colorString != null && colorString.StartsWith ("#")) {
				uint v = uint.Parse (colorString.Substring (1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
				if (colorString.Length == 7)
					v |= 0xff000000;
				else if (colorString.Length != 9)
					throw new ArgumentException ("Unknown color");
				return new Color ((int)v);
			}
			var p = typeof (Color).GetProperty (colorString ?? "", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.IgnoreCase);
			if (p == null || p.PropertyType != typeof (Color))
				throw new ArgumentException ("Unknown color");
			return (Color)p.GetValue (null);
		}

		public static implicit operator int (Color c)
		{
			return c.argb;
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

		public static bool operator == (Color a, Color b)
		{
			return a.argb == b.argb;
		}

		public static bool operator != (Color a, Color b)
		{
			return a.argb != b.argb;
		}

		public override string ToString ()
		{
			return "#" + ((uint)argb).ToString ("X8");
		}

		public static Color Transparent { get { return new Color (0); } }
		public static Color Black { get { return new Color (unchecked((int)0xff000000)); } }
		public static Color White { get { return new Color (unchecked((int)0xffffffff)); } }
		public static Color Gray { get { return new Color (unchecked((int)0xff808080)); } }
		public static Color LightGray { get { return new Color (unchecked((int)0xffd3d3d3)); } }
		public static Color DarkGray { get { return new Color (unchecked((int)0xffa9a9a9)); } }
		public static Color Red { get { return new Color (unchecked((int)0xffff0000)); } }
		public static Color Green { get { return new Color (unchecked((int)0xff008000)); } }
		public static Color Blue { get { return new Color (unchecked((int)0xff0000ff)); } }
		public static Color Yellow { get { return new Color (unchecked((int)0xffffff00)); } }
		public static Color Orange { get { return new Color (unchecked((int)0xffffa500)); } }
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

		public void SetColorFilter (Color color, PorterDuff.Mode mode)
		{
		}

		public void ClearColorFilter ()
		{
		}

		public int Alpha { get; set; } = 255;
	}

	public partial class ColorDrawable : Drawable
	{
		public ColorDrawable (Color color)
		{
			Color = color;
		}

		public Color Color { get; set; }
	}
}
