// Stand-in for Android.Widget text and button widgets (TextView, EditText, Button, compound buttons, ImageView): state and events, no drawing.
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public partial class TextView : View
	{
		public enum BufferType
		{
			Normal = 0,
			Spannable = 1,
			Editable = 2,
		}

		string text = "";
		Java.Lang.ICharSequence formatted;
		IInputFilter[] filters = new IInputFilter[0];

		public TextView (Context context) : base (context)
		{
		}

		public TextView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public TextView (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
		}

		public event EventHandler<TextChangedEventArgs> TextChanged;

		/// <summary>The text; setting it runs the input filters and raises TextChanged, as Android's setText does.</summary>
		public string Text {
			get { return text; }
			set { SetTextInternal (value, null); }
		}

		public Java.Lang.ICharSequence TextFormatted {
			get { return formatted ?? new Java.Lang.String (text); }
			set { SetTextInternal (value?.ToString (), value); }
		}

		public void SetText (Java.Lang.ICharSequence text, BufferType type)
		{
			// The buffer type is ignored here. On Android it decides whether the stored text is
			// spannable or editable.
			TextFormatted = text;
		}

		void SetTextInternal (string value, Java.Lang.ICharSequence f)
		{
			value = value ?? "";
			foreach (var filter in filters)
				if (filter is InputFilterLengthFilter lf && value.Length > lf.Max) {
					value = value.Substring (0, lf.Max);
					f = null;
				}
			string old = text;
			text = value;
			formatted = f;
			OnTextChanged (value, 0, old.Length, value.Length);
			TextChanged?.Invoke (this, new TextChangedEventArgs (value));
		}

		protected virtual void OnTextChanged (string text, int start, int lengthBefore, int lengthAfter)
		{
		}

		public void SetFilters (IInputFilter[] filters)
		{
			this.filters = filters ?? new IInputFilter[0];
		}

		public string Hint { get; set; }

		public Android.Text.Method.IMovementMethod MovementMethod { get; set; }

		public float TextSize { get; set; } = 14f;

		public GravityFlags Gravity { get; set; } = GravityFlags.Top | GravityFlags.Start;

		public InputTypes InputType { get; set; } = InputTypes.ClassText;

		public Color CurrentTextColor { get; private set; } = Color.Black;

		public void SetTextColor (Color color)
		{
			CurrentTextColor = color;
		}
	}

	public partial class EditText : TextView
	{
		public EditText (Context context) : base (context)
		{
			InputType = InputTypes.ClassText;
		}

		public EditText (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public EditText (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
		}

		public int SelectionStart { get; private set; }

		public int SelectionEnd { get; private set; }

		public void SetSelection (int index)
		{
			// Android throws IndexOutOfBoundsException, while this stub throws
			// IndexOutOfRangeException.
			if (index < 0 || index > Text.Length)
				throw new IndexOutOfRangeException ("setSelection(" + index + ") out of bounds");
			SelectionStart = SelectionEnd = index;
		}
	}

	public partial class Button : TextView
	{
		public Button (Context context) : base (context)
		{
		}

		public Button (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public Button (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
		}
	}

	public partial interface ICheckable
	{
		bool Checked { get; set; }
	}

	public partial class CheckedTextView : TextView, ICheckable
	{
		public CheckedTextView (Context context) : base (context)
		{
		}

		public CheckedTextView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public bool Checked { get; set; }
	}

	public abstract partial class CompoundButton : Button, ICheckable
	{
		public class CheckedChangeEventArgs : EventArgs
		{
			public CheckedChangeEventArgs (bool isChecked)
			{
				IsChecked = isChecked;
			}

			public bool IsChecked { get; private set; }
		}

		bool isChecked;

		protected CompoundButton (Context context) : base (context)
		{
		}

		protected CompoundButton (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public event EventHandler<CheckedChangeEventArgs> CheckedChange;

		internal event EventHandler<CheckedChangeEventArgs> CheckedChangeForGroup;

		public virtual bool Checked {
			get { return isChecked; }
			set {
				if (isChecked == value)
					return;
				isChecked = value;
				CheckedChange?.Invoke (this, new CheckedChangeEventArgs (value));
				CheckedChangeForGroup?.Invoke (this, new CheckedChangeEventArgs (value));
			}
		}

		public virtual void Toggle ()
		{
			Checked = !Checked;
		}

		/// <summary>A click toggles the button first, as on Android.</summary>
		public override bool PerformClick ()
		{
			Toggle ();
			base.PerformClick ();
			// This always returns true here. Android's CompoundButton returns whether a click
			// listener handled the click, so it returns false when none is set.
			return true;
		}
	}

	public partial class Switch : CompoundButton
	{
		public Switch (Context context) : base (context)
		{
		}

		public Switch (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}
	}

	public partial class RadioButton : CompoundButton
	{
		public RadioButton (Context context) : base (context)
		{
		}

		public RadioButton (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		/// <summary>A radio button is only checked by a click, never unchecked.</summary>
		public override void Toggle ()
		{
			if (!Checked)
				Checked = true;
		}
	}

	public partial class ImageView : View
	{
		public ImageView (Context context) : base (context)
		{
		}

		public ImageView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public ImageView (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
		}

		public Drawable Drawable { get; private set; }

		public void SetImageResource (int resId)
		{
			ResourceId = resId;
			Drawable = resId == 0 ? null : new Drawable { ResourceId = resId };
		}

		public void SetImageDrawable (Drawable drawable)
		{
			Drawable = drawable;
			ResourceId = drawable?.ResourceId ?? 0;
		}
	}

	public partial class ImageButton : ImageView
	{
		public ImageButton (Context context) : base (context)
		{
		}

		public ImageButton (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public ImageButton (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
		}
	}
}
