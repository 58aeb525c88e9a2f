// Stand-in for Android.Text (text change events, input filters and types, Html.FromHtml): plain strings.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace Android.Text
{
	[Flags]
	public enum InputTypes
	{
		Null = 0,
		ClassText = 1,
		ClassNumber = 2,
		ClassPhone = 3,
		ClassDatetime = 4,
		NumberFlagSigned = 4096,
		NumberFlagDecimal = 8192,
		TextVariationPassword = 128,
		TextVariationVisiblePassword = 144,
		NumberVariationPassword = 16,
	}

	public partial class TextChangedEventArgs : EventArgs
	{
		public TextChangedEventArgs (IEnumerable<char> text)
		{
			Text = text;
		}

		/// <summary>The whole text after the change (a string, so ToString() gives it back).</summary>
		public IEnumerable<char> Text { get; private set; }
	}

	public partial interface ISpanned : Java.Lang.ICharSequence
	{
	}

	public partial interface IEditable : Java.Lang.ICharSequence
	{
	}

	/// <summary>Plain text standing for styled text: the markup is dropped.</summary>
	public partial class SpannableStringBuilder : Java.Lang.String, ISpanned, IEditable
	{
		public SpannableStringBuilder (string text) : base (text)
		{
		}
	}

	public partial interface IInputFilter : Android.Runtime.IJavaObject
	{
	}

	/// <summary>Keeps a text at most Max characters long; TextView applies it when the text is set.</summary>
	public partial class InputFilterLengthFilter : Java.Lang.Object, IInputFilter
	{
		public InputFilterLengthFilter (int max)
		{
			Max = max;
		}

		public int Max { get; private set; }
	}

	public static partial class Html
	{
		/// <summary>The text of an HTML fragment: &lt;br&gt; and paragraph ends become new lines, other tags drop, entities decode.</summary>
		public static ISpanned FromHtml (string source)
		{
			string s = Regex.Replace (source ?? "", @"\s+", " ");
			s = Regex.Replace (s, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
			s = Regex.Replace (s, @"</p>|</div>|</h\d>", "\n\n", RegexOptions.IgnoreCase);
			s = Regex.Replace (s, @"<[^>]*>", "");
			return new SpannableStringBuilder (WebUtility.HtmlDecode (s).TrimEnd ('\n'));
		}
	}
}

namespace Android.Text.Method
{
	public partial interface IMovementMethod : Android.Runtime.IJavaObject
	{
	}

	public partial class ScrollingMovementMethod : Java.Lang.Object, IMovementMethod
	{
	}
}
