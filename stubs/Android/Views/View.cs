// Stand-in for Android.Views.View and ViewGroup: a plain view tree (id, visibility, enabled, tag, click events) without drawing.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Util;

namespace Android.Views
{
	public enum ViewStates
	{
		Visible = 0,
		Invisible = 4,
		Gone = 8,
	}

	public enum DescendantFocusability
	{
		BeforeDescendants = 131072,
		AfterDescendants = 262144,
		BlockDescendants = 393216,
	}

	public partial interface IViewParent
	{
	}

	public partial class View : Java.Lang.Object
	{
		public class LongClickEventArgs : EventArgs
		{
			public LongClickEventArgs (bool handled)
			{
				Handled = handled;
			}

			public bool Handled { get; set; }
		}

		public View (Context context)
		{
			Context = context;
		}

		public View (Context context, IAttributeSet attrs) : this (context)
		{
		}

		public View (Context context, IAttributeSet attrs, int defStyle) : this (context)
		{
		}

		public Context Context { get; private set; }

		public virtual int Id { get; set; } = -1;

		public virtual ViewStates Visibility { get; set; }

		public virtual bool Enabled { get; set; } = true;

		public bool LongClickable { get; set; }

		public bool Selected { get; set; }

		public Java.Lang.Object Tag { get; set; }

		public IViewParent Parent { get; internal set; }

		public ViewGroup.LayoutParams LayoutParameters { get; set; }

		/// <summary>android:layout_gravity of the layout (DrawerLayout tells its drawers by it).</summary>
		public GravityFlags LayoutGravity { get; set; }

		/// <summary>Resource id of the view's background or image, kept for showing; 0 when none.</summary>
		public int ResourceId { get; set; }

		public event EventHandler Click;

		public event EventHandler<LongClickEventArgs> LongClick;

		public virtual bool PerformClick ()
		{
			if (Click == null)
				return false;
			Click (this, EventArgs.Empty);
			return true;
		}

		public virtual bool PerformLongClick ()
		{
			if (LongClick == null)
				return false;
			var e = new LongClickEventArgs (true);
			LongClick (this, e);
			return e.Handled;
		}

		public View FindViewById (int id)
		{
			return FindViewTraversal (id);
		}

		public T FindViewById<T> (int id) where T : View
		{
			return (T)FindViewTraversal (id);
		}

		internal virtual View FindViewTraversal (int id)
		{
			// Android's findViewById returns null for the id -1 (NO_ID). Here a view whose Id is
			// still the default -1 matches a search for -1 and is returned.
			return id == Id ? this : null;
		}

		/// <summary>
		/// This body is empty in this stub, as are SetPadding and ClearFocus. The color is not
		/// kept, whereas Android sets it as the view's background.
		/// </summary>
		public void SetBackgroundColor (Color color)
		{
		}

		public void SetPadding (int left, int top, int right, int bottom)
		{
		}

		public void ClearFocus ()
		{
		}

		public override string ToString ()
		{
			string name = Android.Content.Res.ResourceTable.NameOf (Id);
			return GetType ().Name + (name != null ? "#" + name : "");
		}
	}

	public partial class ViewGroup : View, IViewParent
	{
		public partial class LayoutParams : Java.Lang.Object
		{
			public const int WrapContent = -2;

			public LayoutParams (int width, int height)
			{
				Width = width;
				Height = height;
			}

			public int Width { get; set; }

			public int Height { get; set; }
		}

		public partial class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams (int width, int height) : base (width, height)
			{
			}
		}

		readonly List<View> children = new List<View> ();

		public ViewGroup (Context context) : base (context)
		{
		}

		public ViewGroup (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public ViewGroup (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
		}

		public DescendantFocusability DescendantFocusability { get; set; } = DescendantFocusability.BeforeDescendants;

		public int ChildCount {
			get { return children.Count; }
		}

		public View GetChildAt (int index)
		{
			return index >= 0 && index < children.Count ? children [index] : null;
		}

		public void AddView (View child)
		{
			AddView (child, -1);
		}

		public void AddView (View child, LayoutParams @params)
		{
			child.LayoutParameters = @params;
			AddView (child, -1);
		}

		public virtual void AddView (View child, int index)
		{
			if (child == null)
				throw new ArgumentNullException (nameof (child));
			// Android throws IllegalStateException with this message, while this stub throws
			// InvalidOperationException.
			if (child.Parent != null)
				throw new InvalidOperationException ("The specified child already has a parent. You must call removeView() on the child's parent first.");
			// Here any index above ChildCount appends, where Android throws
			// IndexOutOfBoundsException. A negative index appends on both.
			if (index < 0 || index > children.Count)
				children.Add (child);
			else
				children.Insert (index, child);
			child.Parent = this;
		}

		public virtual void RemoveView (View view)
		{
			if (children.Remove (view))
				view.Parent = null;
		}

		public virtual void RemoveAllViews ()
		{
			foreach (var c in children)
				c.Parent = null;
			children.Clear ();
		}

		internal override View FindViewTraversal (int id)
		{
			if (id == Id)
				return this;
			foreach (var c in children.ToArray ()) {
				var v = c.FindViewTraversal (id);
				if (v != null)
					return v;
			}
			return null;
		}
	}

	public partial class ContextThemeWrapper : ContextWrapper
	{
		public ContextThemeWrapper () : base ((Context)null)
		{
		}

		public ContextThemeWrapper (Context @base, int themeResId) : base (@base)
		{
			ThemeResId = themeResId;
		}
	}
}
