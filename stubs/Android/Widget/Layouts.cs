// Stand-in for Android.Widget containers (LinearLayout, RelativeLayout, FrameLayout, RadioGroup): plain view groups.
using System;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public enum Orientation
	{
		Horizontal = 0,
		Vertical = 1,
	}

	public partial class LinearLayout : ViewGroup
	{
		public new partial class LayoutParams : ViewGroup.MarginLayoutParams
		{
			public LayoutParams (int width, int height, float weight) : base (width, height)
			{
				Weight = weight;
			}

			public float Weight { get; set; }
		}

		public LinearLayout (Context context) : base (context)
		{
		}

		public LinearLayout (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public LinearLayout (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
		}

		public Orientation Orientation { get; set; }

		public GravityFlags Gravity { get; private set; }

		public void SetGravity (GravityFlags gravity)
		{
			Gravity = gravity;
		}
	}

	public partial class RelativeLayout : ViewGroup
	{
		public RelativeLayout (Context context) : base (context)
		{
		}

		public RelativeLayout (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}
	}

	public partial class FrameLayout : ViewGroup
	{
		public FrameLayout (Context context) : base (context)
		{
		}

		public FrameLayout (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public FrameLayout (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
		}
	}

	/// <summary>Keeps one of its RadioButton children checked; CheckedChange reports the new id.</summary>
	public partial class RadioGroup : LinearLayout
	{
		public class CheckedChangeEventArgs : EventArgs
		{
			public CheckedChangeEventArgs (int checkedId)
			{
				CheckedId = checkedId;
			}

			public int CheckedId { get; private set; }
		}

		bool updating;

		public RadioGroup (Context context) : base (context)
		{
			Orientation = Orientation.Vertical;
		}

		public RadioGroup (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public event EventHandler<CheckedChangeEventArgs> CheckedChange;

		public int CheckedRadioButtonId { get; private set; } = -1;

		/// <summary>android:checkedButton of the layout, applied when that child is added.</summary>
		internal int PendingCheck { get; set; } = -1;

		public override void AddView (View child, int index)
		{
			base.AddView (child, index);
			foreach (var rb in RadioButtons (child)) {
				rb.CheckedChangeForGroup += ChildCheckedChange;
				if (rb.Checked || rb.Id == PendingCheck && rb.Id != -1)
					Check (rb.Id);
			}
		}

		/// <summary>
		/// Only RemoveView detaches the group's handler. RemoveAllViews is not overridden, so
		/// buttons removed that way stay wired to this group, whereas Android unhooks every removed
		/// radio button.
		/// </summary>
		public override void RemoveView (View view)
		{
			foreach (var rb in RadioButtons (view))
				rb.CheckedChangeForGroup -= ChildCheckedChange;
			base.RemoveView (view);
		}

		static System.Collections.Generic.IEnumerable<RadioButton> RadioButtons (View v)
		{
			if (v is RadioButton rb)
				yield return rb;
		}

		void ChildCheckedChange (object sender, CompoundButton.CheckedChangeEventArgs e)
		{
			if (updating || !e.IsChecked)
				return;
			SetCheckedId (((View)sender).Id);
		}

		public void Check (int id)
		{
			if (id != -1 && id == CheckedRadioButtonId)
				return;
			SetCheckedId (id);
		}

		void SetCheckedId (int id)
		{
			updating = true;
			try {
				for (int i = 0; i < ChildCount; i++)
					if (GetChildAt (i) is RadioButton rb)
						rb.Checked = rb.Id == id && id != -1;
			} finally {
				updating = false;
			}
			CheckedRadioButtonId = id;
			CheckedChange?.Invoke (this, new CheckedChangeEventArgs (id));
		}
	}
}
