// Stand-in for Android.Views menus (IMenu, IMenuItem, ISubMenu, MenuInflater), key events and Gravity: plain lists, no drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Util;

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
		int GroupId { get; }
		int Order { get; }
		Java.Lang.ICharSequence TitleFormatted { get; }
		bool IsVisible { get; }
		bool IsEnabled { get; }
		bool IsCheckable { get; }
		bool IsChecked { get; }
		bool HasSubMenu { get; }
		ISubMenu SubMenu { get; }
		int IconResourceId { get; }
		ShowAsAction ShowAsActionFlags { get; }
		IMenuItem SetIcon (int iconRes);
		IMenuItem SetVisible (bool visible);
		IMenuItem SetEnabled (bool enabled);
		IMenuItem SetCheckable (bool checkable);
		IMenuItem SetChecked (bool @checked);
		IMenuItem SetTitle (string title);
		void SetShowAsAction (ShowAsAction actionEnum);
	}

	public partial interface IMenu : Android.Runtime.IJavaObject
	{
		IMenuItem Add (string title);
		IMenuItem Add (int titleRes);
		IMenuItem Add (int groupId, int itemId, int order, string title);
		ISubMenu AddSubMenu (string title);
		ISubMenu AddSubMenu (int groupId, int itemId, int order, string title);
		IMenuItem FindItem (int id);
		IMenuItem GetItem (int index);
		int Size ();
		bool HasVisibleItems { get; }
		void RemoveItem (int id);
		void Clear ();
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

		public IMenuItem Add (int titleRes)
		{
			return Add (0, 0, 0, Context.Resources.GetString (titleRes));
		}

		public IMenuItem Add (int groupId, int itemId, int order, string title)
		{
			var item = new SimpleMenuItem (groupId, itemId, order, title);
			int at = items.FindIndex (i => i.Order > order);
			if (at < 0)
				items.Add (item);
			else
				items.Insert (at, item);
			return item;
		}

		public ISubMenu AddSubMenu (string title)
		{
			return AddSubMenu (0, 0, 0, title);
		}

		public ISubMenu AddSubMenu (int groupId, int itemId, int order, string title)
		{
			var item = (SimpleMenuItem)Add (groupId, itemId, order, title);
			var sub = new SimpleSubMenu (Context, item);
			item.SubMenu = sub;
			return sub;
		}

		public IMenuItem FindItem (int id)
		{
			foreach (var i in items) {
				if (i.ItemId == id)
					return i;
				if (i.SubMenu != null && i.SubMenu.FindItem (id) is IMenuItem found)
					return found;
			}
			return null;
		}

		public IMenuItem GetItem (int index)
		{
			return items [index];
		}

		public int Size ()
		{
			return items.Count;
		}

		public bool HasVisibleItems {
			get { return items.Any (i => i.IsVisible); }
		}

		public void RemoveItem (int id)
		{
			items.RemoveAll (i => i.ItemId == id);
		}

		public void Clear ()
		{
			items.Clear ();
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

		public SimpleMenuItem (int groupId, int itemId, int order, string title)
		{
			GroupId = groupId;
			ItemId = itemId;
			Order = order;
			this.title = title;
		}

		public int ItemId { get; private set; }
		public int GroupId { get; private set; }
		public int Order { get; private set; }
		public bool IsVisible { get; private set; } = true;
		public bool IsEnabled { get; private set; } = true;
		public bool IsCheckable { get; private set; }
		public bool IsChecked { get; private set; }
		public ISubMenu SubMenu { get; internal set; }
		public int IconResourceId { get; private set; }
		public ShowAsAction ShowAsActionFlags { get; private set; }

		public bool HasSubMenu {
			get { return SubMenu != null; }
		}

		public Java.Lang.ICharSequence TitleFormatted {
			get { return title == null ? null : new Java.Lang.String (title); }
		}

		public IMenuItem SetIcon (int iconRes)
		{
			IconResourceId = iconRes;
			return this;
		}

		public IMenuItem SetVisible (bool visible)
		{
			IsVisible = visible;
			return this;
		}

		public IMenuItem SetEnabled (bool enabled)
		{
			IsEnabled = enabled;
			return this;
		}

		public IMenuItem SetCheckable (bool checkable)
		{
			IsCheckable = checkable;
			return this;
		}

		public IMenuItem SetChecked (bool @checked)
		{
			IsChecked = @checked;
			return this;
		}

		public IMenuItem SetTitle (string title)
		{
			this.title = title;
			return this;
		}

		public void SetShowAsAction (ShowAsAction actionEnum)
		{
			ShowAsActionFlags = actionEnum;
		}

		public override string ToString ()
		{
			return title;
		}
	}

	public partial class MenuInflater : Java.Lang.Object
	{
		static readonly XNamespace AndroidNs = XmlAttributeSet.AndroidNs;

		public MenuInflater (Context context)
		{
			Context = context;
		}

		public Context Context { get; private set; }

		/// <summary>Adds the items of Resources/menu/&lt;name&gt;.xml to the menu.</summary>
		public void Inflate (int menuRes, IMenu menu)
		{
			AddItems (XDocument.Load (ResourceTable.PathOf (menuRes)).Root, menu);
		}

		static void AddItems (XElement parent, IMenu menu)
		{
			foreach (var e in parent.Elements ()) {
				if (e.Name.LocalName == "group") {
					AddItems (e, menu);
					continue;
				}
				if (e.Name.LocalName != "item")
					continue;
				int id = ResourceTable.ViewId ((string)e.Attribute (AndroidNs + "id"));
				int order;
				int.TryParse ((string)e.Attribute (AndroidNs + "orderInCategory"), out order);
				string title = ResourceTable.Resolve ((string)e.Attribute (AndroidNs + "title"));
				var sub = e.Element ("menu");
				if (sub != null)
					AddItems (sub, menu.AddSubMenu (0, id, order, title));
				else
					menu.Add (0, id, order, title).SetVisible ((string)e.Attribute (AndroidNs + "visible") != "false");
			}
		}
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

		public int RepeatCount { get; set; }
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

	public enum MotionEventActions
	{
		Down = 0,
		Up = 1,
		Move = 2,
		Cancel = 3,
	}

	public partial class MotionEvent : Java.Lang.Object
	{
		MotionEvent ()
		{
		}

		public MotionEventActions Action { get; private set; }

		public float RawX { get; private set; }

		public float RawY { get; private set; }

		public float GetX ()
		{
			return RawX;
		}

		public float GetY ()
		{
			return RawY;
		}

		public static MotionEvent Obtain (long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState)
		{
			return new MotionEvent { Action = action, RawX = x, RawY = y };
		}
	}
}
