// Stand-in for Android.Widget adapters and adapter views (BaseAdapter, ArrayAdapter, ListView, Spinner...): rows built by GetView, no drawing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Database;
using Android.Util;
using Android.Views;

namespace Android.Database
{
	public abstract partial class DataSetObserver : Java.Lang.Object
	{
		public virtual void OnChanged ()
		{
		}

		public virtual void OnInvalidated ()
		{
		}
	}

	/// <summary>Runs one action on either change; adapter views and the pager watch their adapters with it.</summary>
	internal sealed class ChangeObserver : DataSetObserver
	{
		readonly Action changed;

		public ChangeObserver (Action changed)
		{
			this.changed = changed;
		}

		public override void OnChanged ()
		{
			changed ();
		}

		public override void OnInvalidated ()
		{
			changed ();
		}
	}
}

namespace Android.Runtime
{
	/// <summary>A .NET object handed to Java (an ArrayAdapter item); Instance is the object itself.</summary>
	public partial class JavaObject : Java.Lang.Object
	{
		public JavaObject (object instance)
		{
			Instance = instance;
		}

		public object Instance { get; private set; }

		public static Java.Lang.Object Wrap (object value)
		{
			if (value == null || value is Java.Lang.Object)
				return (Java.Lang.Object)value;
			if (value is string s)
				return new Java.Lang.String (s);
			return new JavaObject (value);
		}

		public static object Unwrap (Java.Lang.Object value)
		{
			return value is JavaObject j ? j.Instance : value is Java.Lang.String s ? s.ToString () : value;
		}

		public override string ToString ()
		{
			return Instance?.ToString ();
		}

		public override bool Equals (object obj)
		{
			return obj is JavaObject j && Equals (j.Instance, Instance);
		}

		public override int GetHashCode ()
		{
			return Instance?.GetHashCode () ?? 0;
		}
	}
}

namespace Android.Widget
{
	public enum ChoiceMode
	{
		None = 0,
		Single = 1,
		Multiple = 2,
		MultipleModal = 3,
	}

	public partial interface IAdapter : Android.Runtime.IJavaObject
	{
		int Count { get; }
		bool HasStableIds { get; }
		bool IsEmpty { get; }
		int ViewTypeCount { get; }
		Java.Lang.Object GetItem (int position);
		long GetItemId (int position);
		int GetItemViewType (int position);
		View GetView (int position, View convertView, ViewGroup parent);
		void RegisterDataSetObserver (DataSetObserver observer);
		void UnregisterDataSetObserver (DataSetObserver observer);
	}

	public partial interface IListAdapter : IAdapter
	{
		bool AreAllItemsEnabled ();
		bool IsEnabled (int position);
	}

	public partial interface ISpinnerAdapter : IAdapter
	{
		View GetDropDownView (int position, View convertView, ViewGroup parent);
	}

	public abstract partial class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
	{
		readonly List<DataSetObserver> observers = new List<DataSetObserver> ();

		protected BaseAdapter ()
		{
		}

		public abstract int Count { get; }

		public abstract Java.Lang.Object GetItem (int position);

		public abstract long GetItemId (int position);

		public abstract View GetView (int position, View convertView, ViewGroup parent);

		public virtual bool HasStableIds {
			get { return false; }
		}

		public virtual bool IsEmpty {
			get { return Count == 0; }
		}

		public virtual int ViewTypeCount {
			get { return 1; }
		}

		public virtual int GetItemViewType (int position)
		{
			return 0;
		}

		public virtual bool AreAllItemsEnabled ()
		{
			return true;
		}

		public virtual bool IsEnabled (int position)
		{
			return true;
		}

		public virtual View GetDropDownView (int position, View convertView, ViewGroup parent)
		{
			return GetView (position, convertView, parent);
		}

		public virtual void RegisterDataSetObserver (DataSetObserver observer)
		{
			// This stub accepts duplicates and null, and unregistering an observer that is not
			// registered does nothing. Android's DataSetObservable throws for a null or already
			// registered observer, and also throws when removing one that is not registered.
			lock (observers)
				observers.Add (observer);
		}

		public virtual void UnregisterDataSetObserver (DataSetObserver observer)
		{
			lock (observers)
				observers.Remove (observer);
		}

		DataSetObserver[] Observers ()
		{
			lock (observers)
				return observers.ToArray ();
		}

		public virtual void NotifyDataSetChanged ()
		{
			foreach (var o in Observers ())
				o.OnChanged ();
		}

		public virtual void NotifyDataSetInvalidated ()
		{
			foreach (var o in Observers ())
				o.OnInvalidated ();
		}
	}

	/// <summary>Rows of items shown as text (item.ToString()) in the given layout's TextView.</summary>
	public partial class ArrayAdapter : BaseAdapter
	{
		protected readonly List<object> Items = new List<object> ();
		readonly int resource;

		public ArrayAdapter (Context context, int textViewResourceId)
		{
			Context = context;
			resource = textViewResourceId;
		}

		public ArrayAdapter (Context context, int textViewResourceId, IList objects) : this (context, textViewResourceId)
		{
			if (objects != null)
				foreach (var o in objects)
					Items.Add (o);
		}

		public Context Context { get; private set; }

		/// <summary>
		/// Android's ArrayAdapter sets this back to true whenever NotifyDataSetChanged is called.
		/// This stub never resets it, so false stays until it is set again.
		/// </summary>
		public bool NotifyOnChange { get; set; } = true;

		public override int Count {
			get { return Items.Count; }
		}

		public override Java.Lang.Object GetItem (int position)
		{
			return Android.Runtime.JavaObject.Wrap (Items [position]);
		}

		public override long GetItemId (int position)
		{
			return position;
		}

		public void AddAll (ICollection collection)
		{
			foreach (var o in collection)
				Items.Add (o);
			Changed ();
		}

		public void Clear ()
		{
			Items.Clear ();
			Changed ();
		}

		protected void AddItem (object item)
		{
			Items.Add (item);
			Changed ();
		}

		protected void RemoveItem (object item)
		{
			int i = Items.FindIndex (x => Equals (x, item));
			if (i >= 0)
				Items.RemoveAt (i);
			Changed ();
		}

		void Changed ()
		{
			if (NotifyOnChange)
				NotifyDataSetChanged ();
		}

		public override View GetView (int position, View convertView, ViewGroup parent)
		{
			return CreateRow (position, convertView, parent, resource);
		}

		public override View GetDropDownView (int position, View convertView, ViewGroup parent)
		{
			return CreateRow (position, convertView, parent, resource);
		}

		View CreateRow (int position, View convertView, ViewGroup parent, int layout)
		{
			var view = convertView ?? LayoutInflater.From (Context).Inflate (layout, parent, false);
			var text = view as TextView;
			if (text == null)
				throw new InvalidOperationException ("ArrayAdapter requires the resource ID to be a TextView");
			// Here a null item shows as the text "null", while Android's ArrayAdapter calls
			// toString on the item and fails on null. For a row that is not a TextView, Android
			// throws IllegalStateException rather than InvalidOperationException.
			text.Text = Items [position]?.ToString () ?? "null";
			return view;
		}
	}

	public partial class ArrayAdapter<T> : ArrayAdapter
	{
		public ArrayAdapter (Context context, int textViewResourceId, IList<T> objects) : base (context, textViewResourceId)
		{
			if (objects != null)
				foreach (var o in objects)
					Items.Add (o);
		}

		public ArrayAdapter (Context context, int textViewResourceId, T[] objects) : this (context, textViewResourceId, (IList<T>)objects)
		{
		}

		public new T GetItem (int position)
		{
			return (T)Items [position];
		}

		public void Add (T @object)
		{
			AddItem (@object);
		}

		public void Remove (T @object)
		{
			RemoveItem (@object);
		}
	}

	/// <summary>A view whose children are the adapter's rows: GetView runs for each position when the adapter is set or changes.</summary>
	public abstract partial class AdapterView : ViewGroup
	{
		public const int InvalidPosition = -1;

		public class ItemClickEventArgs : EventArgs
		{
			public ItemClickEventArgs (int position)
			{
				Position = position;
			}

			public int Position { get; private set; }
		}

		public class ItemLongClickEventArgs : EventArgs
		{
		}

		/// <summary>The selected row's position, as for a click.</summary>
		public class ItemSelectedEventArgs : ItemClickEventArgs
		{
			public ItemSelectedEventArgs (int position) : base (position)
			{
			}
		}

		IAdapter adapter;
		readonly ChangeObserver observer;

		protected AdapterView (Context context) : base (context)
		{
			observer = new ChangeObserver (OnDataChanged);
		}

		protected AdapterView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			observer = new ChangeObserver (OnDataChanged);
		}

		public event EventHandler<ItemClickEventArgs> ItemClick;

		public event EventHandler<ItemSelectedEventArgs> ItemSelected;

		public IAdapter RawAdapter {
			get { return adapter; }
			protected set {
				adapter?.UnregisterDataSetObserver (observer);
				adapter = value;
				adapter?.RegisterDataSetObserver (observer);
				OnAdapterSet ();
			}
		}

		public int Count {
			get { return adapter?.Count ?? 0; }
		}

		public virtual int SelectedItemPosition { get; protected set; } = InvalidPosition;

		public Java.Lang.Object SelectedItem {
			get { return SelectedItemPosition < 0 || adapter == null || SelectedItemPosition >= adapter.Count ? null : adapter.GetItem (SelectedItemPosition); }
		}

		public virtual void SetSelection (int position)
		{
			SelectedItemPosition = position;
		}

		protected virtual void OnAdapterSet ()
		{
			RefreshRows ();
		}

		protected virtual void OnDataChanged ()
		{
			RefreshRows ();
		}

		/// <summary>Asks the adapter for every row (handing back the old row at that position to reuse) and keeps them as children.</summary>
		protected void RefreshRows ()
		{
			var old = new List<View> ();
			for (int i = 0; i < ChildCount; i++)
				old.Add (GetChildAt (i));
			RemoveAllViews ();
			if (adapter == null)
				return;
			int count = adapter.Count;
			for (int i = 0; i < count; i++) {
				// Every position gets a row at once, and the old row at the same position is
				// offered for reuse whatever GetItemViewType says. Android's ListView builds only
				// the visible rows during layout and recycles them by view type.
				var row = adapter.GetView (i, i < old.Count ? old [i] : null, this);
				if (row == null)
					continue;
				if (row.Parent is ViewGroup p)
					p.RemoveView (row);
				// Android's AdapterView throws UnsupportedOperationException from AddView and
				// RemoveView. This stub keeps them open, and the rows go in through them.
				AddView (row);
			}
		}

		/// <summary>A click on a row: raises ItemClick (after any click listener set on the row view itself was not there).</summary>
		public virtual bool PerformItemClick (View view, int position, long id)
		{
			if (ItemClick == null)
				return false;
			ItemClick (this, new ItemClickEventArgs (position));
			return true;
		}

		protected void RaiseItemSelected (int position)
		{
			// Here a position outside the adapter raises nothing. Android reports an invalid
			// selection through onNothingSelected, which has no counterpart here.
			if (position >= 0 && adapter != null && position < adapter.Count)
				ItemSelected?.Invoke (this, new ItemSelectedEventArgs (position));
		}
	}

	public abstract partial class AdapterView<T> : AdapterView where T : class, IAdapter
	{
		protected AdapterView (Context context) : base (context)
		{
		}

		protected AdapterView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public abstract T Adapter { get; set; }
	}

	public abstract partial class AbsListView : AdapterView<IListAdapter>
	{
		readonly SortedSet<int> checkedPositions = new SortedSet<int> ();

		protected AbsListView (Context context) : base (context)
		{
		}

		protected AbsListView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public override IListAdapter Adapter {
			get { return (IListAdapter)RawAdapter; }
			set {
				checkedPositions.Clear ();
				RawAdapter = value;
			}
		}

		public ChoiceMode ChoiceMode { get; set; }

		public int CheckedItemPosition {
			get { return ChoiceMode == ChoiceMode.Single && checkedPositions.Count == 1 ? checkedPositions.Min : InvalidPosition; }
		}

		public bool IsItemChecked (int position)
		{
			return checkedPositions.Contains (position);
		}

		public void SetItemChecked (int position, bool value)
		{
			if (ChoiceMode == ChoiceMode.None)
				return;
			if (value && ChoiceMode == ChoiceMode.Single)
				checkedPositions.Clear ();
			if (value)
				checkedPositions.Add (position);
			else
				checkedPositions.Remove (position);
			if (GetChildAt (position) is ICheckable c)
				c.Checked = value;
		}

		public override void SetSelection (int position)
		{
			base.SetSelection (position);
		}

		/// <summary>As on Android, a click in a choice mode checks (single) or toggles (multiple) the row first.</summary>
		public override bool PerformItemClick (View view, int position, long id)
		{
			if (ChoiceMode == ChoiceMode.Single)
				SetItemChecked (position, true);
			else if (ChoiceMode == ChoiceMode.Multiple || ChoiceMode == ChoiceMode.MultipleModal)
				SetItemChecked (position, !IsItemChecked (position));
			return base.PerformItemClick (view, position, id) || ChoiceMode != ChoiceMode.None;
		}
	}

	public partial class ListView : AbsListView
	{
		public ListView (Context context) : base (context)
		{
		}

		public ListView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}
	}

	public abstract partial class AbsSpinner : AdapterView<ISpinnerAdapter>
	{
		int lastReported = InvalidPosition;
		bool pending;

		protected AbsSpinner (Context context) : base (context)
		{
		}

		protected AbsSpinner (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public override ISpinnerAdapter Adapter {
			get { return (ISpinnerAdapter)RawAdapter; }
			set {
				SelectedItemPosition = InvalidPosition;
				lastReported = InvalidPosition;
				RawAdapter = value;
			}
		}

		protected override void OnDataChanged ()
		{
			base.OnDataChanged ();
			CheckSelection ();
		}

		protected override void OnAdapterSet ()
		{
			base.OnAdapterSet ();
			CheckSelection ();
		}

		public override void SetSelection (int position)
		{
			base.SetSelection (position);
			CheckSelection ();
		}

		/// <summary>Keeps a valid selection (first row by default) and, as on Android's next layout pass, reports a changed selection later on the UI thread.</summary>
		void CheckSelection ()
		{
			int count = Count;
			if (count == 0)
				SelectedItemPosition = InvalidPosition;
			else if (SelectedItemPosition < 0 || SelectedItemPosition >= count)
				SelectedItemPosition = SelectedItemPosition >= count ? count - 1 : 0;
			if (pending)
				return;
			pending = true;
			Android.Host.AndroidHost.Post (() => {
				pending = false;
				if (SelectedItemPosition == lastReported)
					return;
				lastReported = SelectedItemPosition;
				RaiseItemSelected (SelectedItemPosition);
			});
		}
	}

	public partial class Spinner : AbsSpinner
	{
		public Spinner (Context context) : base (context)
		{
		}

		public Spinner (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}
	}
}
