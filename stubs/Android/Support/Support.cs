// Stand-in for the Android support libraries (Android.Support.V4.View ViewPager/PagerAdapter, V4.Widget DrawerLayout, V4.App ActionBarDrawerToggle, V13.App FragmentStatePagerAdapter).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Database;
using Android.OS;
using Android.Util;
using Android.Views;

namespace Android.Support.V4.View
{
	using View = Android.Views.View;

	public abstract partial class PagerAdapter : Java.Lang.Object
	{
		public const int PositionUnchanged = -1;
		public const int PositionNone = -2;
		public const int POSITION_NONE = -2;

		readonly List<DataSetObserver> observers = new List<DataSetObserver> ();

		public abstract int Count { get; }

		public abstract bool IsViewFromObject (View view, Java.Lang.Object @object);

		public virtual Java.Lang.Object InstantiateItem (ViewGroup container, int position)
		{
			return InstantiateItem ((View)container, position);
		}

		public virtual Java.Lang.Object InstantiateItem (View container, int position)
		{
			throw new NotSupportedException ("Required method instantiateItem was not overridden");
		}

		public virtual void DestroyItem (ViewGroup container, int position, Java.Lang.Object @object)
		{
			DestroyItem ((View)container, position, @object);
		}

		public virtual void DestroyItem (View container, int position, Java.Lang.Object @object)
		{
			throw new NotSupportedException ("Required method destroyItem was not overridden");
		}

		public virtual void StartUpdate (ViewGroup container)
		{
		}

		public virtual void FinishUpdate (ViewGroup container)
		{
		}

		public virtual void SetPrimaryItem (ViewGroup container, int position, Java.Lang.Object @object)
		{
		}

		public virtual int GetItemPosition (Java.Lang.Object @object)
		{
			return PositionUnchanged;
		}

		public virtual void NotifyDataSetChanged ()
		{
			DataSetObserver[] copy;
			lock (observers)
				copy = observers.ToArray ();
			foreach (var o in copy)
				o.OnChanged ();
		}

		public virtual void RegisterDataSetObserver (DataSetObserver observer)
		{
			lock (observers)
				observers.Add (observer);
		}

		public virtual void UnregisterDataSetObserver (DataSetObserver observer)
		{
			lock (observers)
				observers.Remove (observer);
		}
	}

	/// <summary>Pages supplied by a PagerAdapter: the current page and OffscreenPageLimit pages each side are instantiated; paging is SetCurrentItem.</summary>
	public partial class ViewPager : ViewGroup
	{
		public partial interface IOnPageChangeListener : Android.Runtime.IJavaObject
		{
			void OnPageScrolled (int position, float positionOffset, int positionOffsetPixels);
			void OnPageSelected (int position);
			void OnPageScrollStateChanged (int state);
		}

		class Item
		{
			public int Position;
			public Java.Lang.Object Object;
		}

		readonly List<Item> items = new List<Item> ();
		readonly ChangeObserver observer;
		PagerAdapter adapter;
		IOnPageChangeListener listener;
		int current;
		int offscreenPageLimit = 1;
		bool laidOut, layoutPending;

		public ViewPager (Context context) : base (context)
		{
			observer = new ChangeObserver (DataSetChanged);
		}

		public ViewPager (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			observer = new ChangeObserver (DataSetChanged);
		}

		public PagerAdapter Adapter {
			get { return adapter; }
			set {
				if (adapter != null) {
					adapter.UnregisterDataSetObserver (observer);
					adapter.StartUpdate (this);
					foreach (var i in items)
						adapter.DestroyItem (this, i.Position, i.Object);
					adapter.FinishUpdate (this);
					items.Clear ();
				}
				adapter = value;
				current = 0;
				if (adapter != null) {
					adapter.RegisterDataSetObserver (observer);
					Populate ();
				}
			}
		}

		public int OffscreenPageLimit {
			get { return offscreenPageLimit; }
			set {
				offscreenPageLimit = Math.Max (1, value);
				Populate ();
			}
		}

		public int CurrentItem {
			get { return current; }
			set { SetCurrentItem (value, true); }
		}

		/// <summary>The view of the page on screen (for showing), or null.</summary>
		public View CurrentPageView {
			get {
				var item = items.FirstOrDefault (i => i.Position == current);
				if (item == null)
					return null;
				for (int i = 0; i < ChildCount; i++)
					if (adapter.IsViewFromObject (GetChildAt (i), item.Object))
						return GetChildAt (i);
				return null;
			}
		}

		/// <summary>
		/// smoothScroll is ignored and the page changes at once, whereas the real ViewPager
		/// animates the scroll and reports it through OnPageScrolled and OnPageScrollStateChanged;
		/// this stub never calls either, so a listener only ever gets OnPageSelected.
		/// </summary>
		public void SetCurrentItem (int item, bool smoothScroll)
		{
			if (adapter == null || adapter.Count <= 0)
				return;
			item = Math.Max (0, Math.Min (adapter.Count - 1, item));
			bool changed = item != current;
			current = item;
			Populate ();
			if (changed)
				listener?.OnPageSelected (item);
		}

		public void SetOnPageChangeListener (IOnPageChangeListener listener)
		{
			this.listener = listener;
		}

		void DataSetChanged ()
		{
			if (adapter == null)
				return;
			bool updating = false;
			foreach (var i in items.ToArray ()) {
				int p = adapter.GetItemPosition (i.Object);
				if (p == PagerAdapter.PositionUnchanged)
					continue;
				if (!updating) {
					adapter.StartUpdate (this);
					updating = true;
				}
				if (p == PagerAdapter.PositionNone) {
					items.Remove (i);
					adapter.DestroyItem (this, i.Position, i.Object);
				} else {
					if (i.Position == current)
						current = p;
					i.Position = p;
				}
			}
			if (updating)
				adapter.FinishUpdate (this);
			current = Math.Max (0, Math.Min (Math.Max (0, adapter.Count - 1), current));
			Populate ();
		}

		/// <summary>As Android does on its first layout pass, the first population waits for the UI thread's next turn, when the pager is attached.</summary>
		void Populate ()
		{
			if (adapter == null)
				return;
			if (!laidOut) {
				if (layoutPending)
					return;
				layoutPending = true;
				Android.Host.AndroidHost.Post (() => {
					layoutPending = false;
					laidOut = true;
					Populate ();
				});
				return;
			}
			int count = adapter.Count;
			adapter.StartUpdate (this);
			int start = Math.Max (0, current - offscreenPageLimit);
			int end = Math.Min (count - 1, current + offscreenPageLimit);
			foreach (var i in items.ToArray ())
				if (i.Position < start || i.Position > end) {
					items.Remove (i);
					adapter.DestroyItem (this, i.Position, i.Object);
				}
			for (int p = start; p <= end; p++)
				if (!items.Any (i => i.Position == p))
					items.Add (new Item { Position = p, Object = adapter.InstantiateItem (this, p) });
			items.Sort ((a, b) => a.Position.CompareTo (b.Position));
			var cur = items.FirstOrDefault (i => i.Position == current);
			if (cur != null)
				adapter.SetPrimaryItem (this, current, cur.Object);
			adapter.FinishUpdate (this);
		}
	}
}

namespace Android.Support.V13.App
{
	using Fragment = Android.App.Fragment;
	using View = Android.Views.View;

	/// <summary>Pages that are fragments: each instantiated page's fragment is added to the pager (by its id) through the FragmentManager.</summary>
	public abstract partial class FragmentStatePagerAdapter : Android.Support.V4.View.PagerAdapter
	{
		readonly FragmentManager fragmentManager;
		readonly List<Fragment> fragments = new List<Fragment> ();
		FragmentTransaction transaction;
		Fragment primary;

		protected FragmentStatePagerAdapter (FragmentManager fm)
		{
			fragmentManager = fm;
		}

		public abstract Fragment GetItem (int position);

		public override Java.Lang.Object InstantiateItem (ViewGroup container, int position)
		{
			if (position < fragments.Count && fragments [position] != null)
				return fragments [position];
			if (transaction == null)
				transaction = fragmentManager.BeginTransaction ();
			var fragment = GetItem (position);
			while (fragments.Count <= position)
				fragments.Add (null);
			// The real FragmentStatePagerAdapter also hides a new page's options menu with
			// SetMenuVisibility(false) and gives it any instance state saved for that position;
			// this stub only clears UserVisibleHint.
			fragment.UserVisibleHint = false;
			fragments [position] = fragment;
			transaction.Add (container.Id, fragment);
			return fragment;
		}

		public override void DestroyItem (ViewGroup container, int position, Java.Lang.Object @object)
		{
			var fragment = (Fragment)@object;
			if (transaction == null)
				transaction = fragmentManager.BeginTransaction ();
			if (position >= 0 && position < fragments.Count && fragments [position] == fragment)
				fragments [position] = null;
			// The real FragmentStatePagerAdapter saves the fragment's instance state before
			// removing it, so the page comes back as it was; this stub keeps nothing, and a page
			// built again later starts fresh from GetItem.
			transaction.Remove (fragment);
		}

		public override void SetPrimaryItem (ViewGroup container, int position, Java.Lang.Object @object)
		{
			var fragment = @object as Fragment;
			if (fragment == primary)
				return;
			if (primary != null)
				primary.UserVisibleHint = false;
			if (fragment != null)
				fragment.UserVisibleHint = true;
			primary = fragment;
		}

		public override void FinishUpdate (ViewGroup container)
		{
			if (transaction == null)
				return;
			var t = transaction;
			transaction = null;
			t.CommitAllowingStateLoss ();
			fragmentManager.ExecutePendingTransactions ();
		}

		public override bool IsViewFromObject (View view, Java.Lang.Object @object)
		{
			return ((Fragment)@object).View == view;
		}
	}
}

namespace Android.Support.V4.Widget
{
	using View = Android.Views.View;

	/// <summary>Main content plus drawer children (layout_gravity start/end) that open and close on request.</summary>
	public partial class DrawerLayout : ViewGroup
	{
		public partial interface IDrawerListener : Android.Runtime.IJavaObject
		{
			void OnDrawerClosed (View drawerView);
			void OnDrawerOpened (View drawerView);
		}

		public class DrawerOpenedEventArgs : EventArgs
		{
		}

		readonly HashSet<View> open = new HashSet<View> ();
		IDrawerListener listener;

		public DrawerLayout (Context context) : base (context)
		{
		}

		public DrawerLayout (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public event EventHandler<DrawerOpenedEventArgs> DrawerOpened;

		public void SetDrawerListener (IDrawerListener listener)
		{
			this.listener = listener;
		}

		/// <summary>
		/// Both arguments are ignored and no shadow is drawn, unlike the real DrawerLayout.
		/// </summary>
		public void SetDrawerShadow (int resId, int gravity)
		{
		}

		/// <summary>Whether a child is a drawer (its layout_gravity is start, left, end or right).</summary>
		public bool IsDrawerView (View child)
		{
			var g = child.LayoutGravity & (GravityFlags.Start | GravityFlags.End | GravityFlags.Left | GravityFlags.Right);
			return g != 0;
		}

		public bool IsDrawerOpen (View drawer)
		{
			return open.Contains (drawer);
		}

		/// <summary>
		/// The drawer opens at once with no slide, so listeners get no OnDrawerSlide or
		/// OnDrawerStateChanged calls; the real DrawerLayout also throws when the view is not a
		/// drawer, while this stub accepts any view.
		/// </summary>
		public void OpenDrawer (View drawerView)
		{
			if (!open.Add (drawerView))
				return;
			listener?.OnDrawerOpened (drawerView);
			DrawerOpened?.Invoke (this, new DrawerOpenedEventArgs ());
		}

		public void CloseDrawer (View drawerView)
		{
			if (!open.Remove (drawerView))
				return;
			listener?.OnDrawerClosed (drawerView);
		}
	}
}

namespace Android.Support.V4.App
{
	using View = Android.Views.View;
	using DrawerLayout = Android.Support.V4.Widget.DrawerLayout;

	/// <summary>The action bar's drawer toggle: the drawer's listener; it draws nothing, the app opens and closes the drawer.</summary>
	public partial class ActionBarDrawerToggle : Java.Lang.Object, DrawerLayout.IDrawerListener
	{
		/// <summary>
		/// Every argument is ignored and SyncState does nothing, so no drawer indicator or content
		/// description is ever shown or updated, unlike the real toggle.
		/// </summary>
		public ActionBarDrawerToggle (Activity activity, DrawerLayout drawerLayout, int drawerImageRes, int openDrawerContentDescRes, int closeDrawerContentDescRes)
		{
		}

		public void SyncState ()
		{
		}

		public void OnConfigurationChanged (Configuration newConfig)
		{
			SyncState ();
		}

		public virtual void OnDrawerOpened (View drawerView)
		{
		}

		public virtual void OnDrawerClosed (View drawerView)
		{
		}
	}
}

// The app names Android.Support.V4.App.Fragment only in a using alias it never uses, while other files import both
// Android.App and Android.Support.V4.App and mean Android.App.Fragment; a namespace of that name satisfies both.
namespace Android.Support.V4.App.Fragment
{
	public static partial class Unused
	{
	}
}
