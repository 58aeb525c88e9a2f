// Stand-in for Android.Widget text and button widgets (TextView, EditText, Button, compound buttons, ImageView): state and events, no drawing.
using System;
using System.Collections.Generic;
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
		readonly List<ITextWatcher> watchers = new List<ITextWatcher> ();

		public TextView (Context context) : base (context)
		{
		}

		public TextView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public TextView (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
		}

		public event EventHandler<TextChangedEventArgs> BeforeTextChanged;

		public event EventHandler<TextChangedEventArgs> TextChanged;

		public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;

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
			TextFormatted = text;
		}

		public void SetText (string text, BufferType type)
		{
			Text = text;
		}

		public void SetText (int resid)
		{
			Text = Context.Resources.GetString (resid);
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
			BeforeTextChanged?.Invoke (this, new TextChangedEventArgs (old, 0, old.Length, value.Length));
			foreach (var w in watchers.ToArray ())
				w.BeforeTextChanged (new Java.Lang.String (old), 0, old.Length, value.Length);
			text = value;
			formatted = f;
			OnTextChanged (value, 0, old.Length, value.Length);
			foreach (var w in watchers.ToArray ())
				w.OnTextChanged (new Java.Lang.String (value), 0, old.Length, value.Length);
			TextChanged?.Invoke (this, new TextChangedEventArgs (value, 0, old.Length, value.Length));
			var editable = new SpannableStringBuilder (value);
			foreach (var w in watchers.ToArray ())
				w.AfterTextChanged (editable);
			AfterTextChanged?.Invoke (this, new AfterTextChangedEventArgs (editable));
		}

		protected virtual void OnTextChanged (string text, int start, int lengthBefore, int lengthAfter)
		{
		}

		public void AddTextChangedListener (ITextWatcher watcher)
		{
			watchers.Add (watcher);
		}

		public void RemoveTextChangedListener (ITextWatcher watcher)
		{
			watchers.Remove (watcher);
		}

		public void SetFilters (IInputFilter[] filters)
		{
			this.filters = filters ?? new IInputFilter[0];
		}

		public IInputFilter[] GetFilters ()
		{
			return filters;
		}

		public string Hint { get; set; }

		public Android.Text.Method.IMovementMethod MovementMethod { get; set; }

		public float TextSize { get; set; } = 14f;

		public GravityFlags Gravity { get; set; } = GravityFlags.Top | GravityFlags.Start;

		public InputTypes InputType { get; set; } = InputTypes.ClassText;

		public Color CurrentTextColor { get; private set; } = Color.Black;

		public int Length ()
		{
			return text.Length;
		}

		public void SetTextColor (Color color)
		{
			CurrentTextColor = color;
		}

		public void SetSingleLine (bool singleLine)
		{
		}

		public void SetLines (int lines)
		{
		}

		public void SetMaxLines (int maxLines)
		{
		}

		public void SetCompoundDrawablesWithIntrinsicBounds (int left, int top, int right, int bottom)
		{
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
			if (index < 0 || index > Text.Length)
				throw new IndexOutOfRangeException ("setSelection(" + index + ") out of bounds");
			SelectionStart = SelectionEnd = index;
		}

		public void SelectAll ()
		{
			SelectionStart = 0;
			SelectionEnd = Text.Length;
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
		void Toggle ();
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

		public void Toggle ()
		{
			Checked = !Checked;
		}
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
			return true;
		}
	}

	public partial class CheckBox : CompoundButton
	{
		public CheckBox (Context context) : base (context)
		{
		}

		public CheckBox (Context context, IAttributeSet attrs) : base (context, attrs)
		{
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

		public string TextOn { get; set; }

		public string TextOff { get; set; }
	}

	public partial class ToggleButton : CompoundButton
	{
		public ToggleButton (Context context) : base (context)
		{
		}

		public ToggleButton (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public string TextOn { get; set; }

		public string TextOff { get; set; }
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

		public void SetColorFilter (Color color, PorterDuff.Mode mode)
		{
		}

		public void SetScaleType (ScaleType scaleType)
		{
		}

		public enum ScaleType
		{
			Matrix,
			FitXy,
			FitStart,
			FitCenter,
			FitEnd,
			Center,
			CenterCrop,
			CenterInside,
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
