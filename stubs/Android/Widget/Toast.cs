// Stand-in for Android.Widget.Toast and PopupMenu: a toast is printed and kept in Toast.Shown; a shown popup waits in PopupMenu.Showing.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;

namespace Android.Widget
{
	public enum ToastLength
	{
		Short = 0,
		Long = 1,
	}

	public partial class Toast : Java.Lang.Object
	{
		/// <summary>Text of every toast shown, oldest first (the host reads and may clear it).</summary>
		public static readonly List<string> Shown = new List<string> ();

		/// <summary>Raised with the text of each toast shown.</summary>
		public static event Action<string> ShownToast;

		public Toast (Context context)
		{
			Context = context;
		}

		public Context Context { get; private set; }

		public string Text { get; private set; }

		public ToastLength Duration { get; set; }

		public View View { get; set; }

		public static Toast MakeText (Context context, string text, ToastLength duration)
		{
			return new Toast (context) { Text = text, Duration = duration };
		}

		public void SetGravity (GravityFlags gravity, int xOffset, int yOffset)
		{
		}

		public void Show ()
		{
			string text = Text ?? (View as TextView)?.Text ?? "";
			lock (Shown)
				Shown.Add (text);
			Console.WriteLine ("[toast] " + text);
			ShownToast?.Invoke (text);
		}
	}

	public partial class PopupMenu : Java.Lang.Object
	{
		public class MenuItemClickEventArgs : EventArgs
		{
			public MenuItemClickEventArgs (bool handled, IMenuItem item)
			{
				Handled = handled;
				Item = item;
			}

			public bool Handled { get; set; }

			public IMenuItem Item { get; private set; }
		}

		/// <summary>The popup on screen, if any; the host shows its items and picks one with PerformItemClick.</summary>
		public static PopupMenu Showing { get; private set; }

		public PopupMenu (Context context, View anchor)
		{
			Menu = new SimpleMenu (context);
		}

		public IMenu Menu { get; private set; }

		public event EventHandler<MenuItemClickEventArgs> MenuItemClick;

		public void Show ()
		{
			Showing = this;
		}

		public void Dismiss ()
		{
			if (Showing != this)
				return;
			Showing = null;
		}

		/// <summary>The user picks an item: the popup closes and MenuItemClick is raised.</summary>
		public bool PerformItemClick (IMenuItem item)
		{
			Dismiss ();
			if (MenuItemClick == null)
				return false;
			var e = new MenuItemClickEventArgs (true, item);
			MenuItemClick (this, e);
			return e.Handled;
		}
	}
}
