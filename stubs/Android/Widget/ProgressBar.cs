// Stand-in for Android.Widget value widgets (ProgressBar, SeekBar, NumberPicker): values, limits and change events, no drawing.
using System;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public partial class ProgressBar : View
	{
		int max = 100;
		int progress;

		public ProgressBar (Context context) : base (context)
		{
		}

		public ProgressBar (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public ProgressBar (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
		}

		/// <summary>True for the default (spinning) style, as on Android; seek bars and horizontal bars are determinate.</summary>
		public bool Indeterminate { get; set; } = true;

		public Drawable IndeterminateDrawable { get; set; } = new Drawable ();

		public int Max {
			get { return max; }
			set {
				max = Math.Max (0, value);
				if (progress > max)
					SetProgressInternal (max, false);
			}
		}

		public int Progress {
			get { return progress; }
			set { SetProgressInternal (value, false); }
		}

		internal void SetProgressInternal (int value, bool fromUser)
		{
			// This stub stores and reports progress even while Indeterminate is true. Android's
			// ProgressBar ignores progress changes in indeterminate mode.
			value = Math.Max (0, Math.Min (max, value));
			if (value == progress)
				return;
			progress = value;
			OnProgressRefresh (value, fromUser);
		}

		internal virtual void OnProgressRefresh (int value, bool fromUser)
		{
		}
	}

	public abstract partial class AbsSeekBar : ProgressBar
	{
		protected AbsSeekBar (Context context) : base (context)
		{
			Indeterminate = false;
		}

		protected AbsSeekBar (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			Indeterminate = false;
		}
	}

	public partial class SeekBar : AbsSeekBar
	{
		public class ProgressChangedEventArgs : EventArgs
		{
			public ProgressChangedEventArgs (SeekBar seekBar, int progress, bool fromUser)
			{
				SeekBar = seekBar;
				Progress = progress;
				FromUser = fromUser;
			}

			public SeekBar SeekBar { get; private set; }
			public int Progress { get; private set; }
			public bool FromUser { get; private set; }
		}

		public class StopTrackingTouchEventArgs : EventArgs
		{
			public StopTrackingTouchEventArgs (SeekBar seekBar)
			{
				SeekBar = seekBar;
			}

			public SeekBar SeekBar { get; private set; }
		}

		public SeekBar (Context context) : base (context)
		{
		}

		public SeekBar (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

		public event EventHandler<StopTrackingTouchEventArgs> StopTrackingTouch;

		internal override void OnProgressRefresh (int value, bool fromUser)
		{
			ProgressChanged?.Invoke (this, new ProgressChangedEventArgs (this, value, fromUser));
		}

		/// <summary>The user drags the thumb to a value: progress change (from user), then stop tracking.</summary>
		public void Slide (int progress)
		{
			SetProgressInternal (progress, true);
			StopTrackingTouch?.Invoke (this, new StopTrackingTouchEventArgs (this));
		}
	}

	public partial class NumberPicker : LinearLayout
	{
		public class ValueChangeEventArgs : EventArgs
		{
			public ValueChangeEventArgs (int newVal)
			{
				NewVal = newVal;
			}

			public int NewVal { get; private set; }
		}

		int min, max, value;

		public NumberPicker (Context context) : base (context)
		{
		}

		public NumberPicker (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public event EventHandler<ValueChangeEventArgs> ValueChanged;

		public int MinValue {
			get { return min; }
			set {
				// Android throws IllegalArgumentException here, and the same for MaxValue, while
				// this stub throws ArgumentException.
				if (value < 0)
					throw new ArgumentException ("minValue must be >= 0");
				min = value;
				if (max < min)
					max = min;
				if (this.value < min)
					this.value = min;
			}
		}

		public int MaxValue {
			get { return max; }
			set {
				if (value < 0)
					throw new ArgumentException ("maxValue must be >= 0");
				max = value;
				if (min > max)
					min = max;
				if (this.value > max)
					this.value = max;
			}
		}

		/// <summary>Setting the value from code clamps it and raises no event, as on Android.</summary>
		public int Value {
			get { return value; }
			set { this.value = Math.Max (min, Math.Min (max, value)); }
		}

		/// <summary>
		/// This body is empty in this stub, so the strings are neither kept nor shown. Android
		/// displays them in place of the numbers.
		/// </summary>
		public void SetDisplayedValues (string[] displayedValues)
		{
		}

		/// <summary>The user turns the wheel to a value: it is clamped and ValueChanged is raised when it moved.</summary>
		public void Pick (int newValue)
		{
			int old = value;
			Value = newValue;
			if (value != old)
				ValueChanged?.Invoke (this, new ValueChangeEventArgs (value));
		}
	}
}
