// Stand-in for Newict.Xamarin.Android.v17.Widget.AdvancedAdapter: a list adapter over IAdvancedListComponent rows.
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;
using Newict.Xamarin.Android.v17.JavaObject;

namespace Newict.Xamarin.Android.v17.Widget
{
    /// <summary>
    /// BaseAdapter over a list of rows. Subclasses build each row in GetItemView (by default a
    /// TextView with the row's label) and release it in DisposeItemView, which runs for every row
    /// view handed out when the adapter is disposed.
    /// </summary>
    public class AdvancedAdapter : BaseAdapter
    {
        protected IList<IAdvancedListComponent> items;
        protected LayoutInflater inflater;
        protected Context context;
        readonly List<View> itemViews = new List<View>();

        public AdvancedAdapter(Context context, IList<IAdvancedListComponent> items)
        {
            this.context = context;
            this.items = items;
            inflater = LayoutInflater.From(context);
        }

        public override int Count { get { return items == null ? 0 : items.Count; } }

        public override Java.Lang.Object GetItem(int position)
        {
            return items[position].ToJavaObject();
        }

        public override long GetItemId(int position)
        {
            return items[position].Id;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = GetItemView(position, convertView, parent);
            if (view != null && !itemViews.Contains(view))
                itemViews.Add(view);
            return view;
        }

        protected virtual View GetItemView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView as TextView ?? new TextView(context);
            view.Text = items[position].Label;
            return view;
        }

        protected virtual void DisposeItemView(ref View view)
        {
            if (view == null)
                return;
            view.Dispose();
            view = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var itemView in itemViews)
                {
                    var view = itemView;
                    DisposeItemView(ref view);
                }
                itemViews.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
