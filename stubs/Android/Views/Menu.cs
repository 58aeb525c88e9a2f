// Stand-in for Android.Views menus (IMenu, IMenuItem, ISubMenu, MenuInflater), key events and Gravity: plain lists, no drawing.
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.Views
{
	[Flags]
	public enum ShowAsAction
	{
		Never = 0,
		IfRoom = 1,
		Always = 2,
		WithText = 4,
		CollapseActionView = 8,
	}

	public partial interface IMenuItem : Android.Runtime.IJavaObject
	{
		int ItemId { get; }
		Java.Lang.ICharSequence TitleFormatted { get; }
		bool IsVisible { get; }
		IMenuItem SetIcon (int iconRes);
		IMenuItem SetVisible (bool visible);
		void SetShowAsAction (ShowAsAction actionEnum);
	}

	public partial interface IMenu : Android.Runtime.IJavaObject
	{
		IMenuItem Add (string title);
		IMenuItem Add (int groupId, int itemId, int order, string title);
		ISubMenu AddSubMenu (int groupId, int itemId, int order, string title);
		IMenuItem GetItem (int index);
		int Size ();
	}

	public partial interface ISubMenu : IMenu
	{
		IMenuItem Item { get; }
	}

	/// <summary>The menu the host hands to OnCreateOptionsMenu / PopupMenu: items kept in order.</summary>
	public partial class SimpleMenu : Java.Lang.Object, IMenu
	{
		readonly List<SimpleMenuItem> items = new List<SimpleMenuItem> ();

		public SimpleMenu (Context context)
		{
			Context = context;
		}

		public Context Context { get; private set; }

		public IMenuItem Add (string title)
		{
			return Add (0, 0, 0, title);
		}

		/// <summary>
		/// groupId is ignored, and items are ordered by order alone, with equal orders kept in the
		/// order they were added; real menus keep the group and sort by category as well.
		/// </summary>
		public IMenuItem Add (int groupId, int itemId, int order, string title)
		{
			var item = new SimpleMenuItem (itemId, order, title);
			int at = items.FindIndex (i => i.Order > order);
			if (at < 0)
				items.Add (item);
			else
				items.Insert (at, item);
			return item;
		}

		public ISubMenu AddSubMenu (int groupId, int itemId, int order, string title)
		{
			var item = (SimpleMenuItem)Add (groupId, itemId, order, title);
			return new SimpleSubMenu (Context, item);
		}

		public IMenuItem GetItem (int index)
		{
			return items [index];
		}

		public int Size ()
		{
			return items.Count;
		}
	}

	public partial class SimpleSubMenu : SimpleMenu, ISubMenu
	{
		public SimpleSubMenu (Context context, IMenuItem item) : base (context)
		{
			Item = item;
		}

		public IMenuItem Item { get; private set; }
	}

	public partial class SimpleMenuItem : Java.Lang.Object, IMenuItem
	{
		string title;

		public SimpleMenuItem (int itemId, int order, string title)
		{
			ItemId = itemId;
			Order = order;
			this.title = title;
		}

		public int ItemId { get; private set; }
		public int Order { get; private set; }
		public bool IsVisible { get; private set; } = true;

		public Java.Lang.ICharSequence TitleFormatted {
			get { return title == null ? null : new Java.Lang.String (title); }
		}

		/// <summary>
		/// The icon is ignored and nothing is kept, unlike a real menu item, which stores it for
		/// drawing.
		/// </summary>
		public IMenuItem SetIcon (int iconRes)
		{
			return this;
		}

		public IMenuItem SetVisible (bool visible)
		{
			IsVisible = visible;
			return this;
		}

		/// <summary>
		/// Ignored, so no item is ever placed in an action bar, unlike a real menu item.
		/// </summary>
		public void SetShowAsAction (ShowAsAction actionEnum)
		{
		}

		public override string ToString ()
		{
			return title;
		}
	}

	public partial class MenuInflater : Java.Lang.Object
	{
		public MenuInflater (Context context)
		{
			Context = context;
		}

		public Context Context { get; private set; }
	}

	public enum KeyEventActions
	{
		Down = 0,
		Up = 1,
		Multiple = 2,
	}

	public enum Keycode
	{
		Unknown = 0,
		Back = 4,
		Enter = 66,
		Del = 67,
		Menu = 82,
		Search = 84,
	}

	public partial class KeyEvent : Java.Lang.Object
	{
		public KeyEvent (KeyEventActions action, Keycode code)
		{
			Action = action;
			KeyCode = code;
		}

		public KeyEventActions Action { get; private set; }

		public Keycode KeyCode { get; private set; }
	}

	[Flags]
	public enum GravityFlags
	{
		NoGravity = 0,
		CenterHorizontal = 1,
		Left = 3,
		Right = 5,
		CenterVertical = 16,
		Top = 48,
		Bottom = 80,
		Center = 17,
		FillHorizontal = 7,
		FillVertical = 112,
		Fill = 119,
		Start = 8388611,
		End = 8388613,
	}


	public enum WindowFeatures
	{
		OptionsPanel = 0,
		NoTitle = 1,
		Progress = 2,
		IndeterminateProgress = 5,
		ActionBar = 8,
	}
}
