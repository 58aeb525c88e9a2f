// Stand-in for the row model of Newict.Xamarin.Android.v17.Widget: IAdvancedListComponent, AdvancedMenuItem, AdvancedMenuSection, AdvancedMenuListItemHolder.
using Android.Widget;

namespace Newict.Xamarin.Android.v17.Widget
{
    /// <summary>One row of an advanced list: an item or a section header.</summary>
    public interface IAdvancedListComponent
    {
        int Id { get; }
        string Label { get; }
        bool IsEnabled { get; }
    }

    /// <summary>A list row with a label, an icon (drawable id, 0 for none) and a value of any type.</summary>
    public class AdvancedMenuItem : IAdvancedListComponent
    {
        public int Id { get; set; }
        public string Label { get; set; }
        public object Value { get; set; }
        public int Icon { get; set; }
        public bool IsEnabled { get; set; } = true;

        /// <summary>A new item; the sublabel is kept as its Value.</summary>
        public static AdvancedMenuItem Create(int id, string label, string sublabel, bool isEnabled, int icon)
        {
            return new AdvancedMenuItem { Id = id, Label = label, Value = sublabel, IsEnabled = isEnabled, Icon = icon };
        }
    }

    /// <summary>A section header row grouping the items below it.</summary>
    public class AdvancedMenuSection : IAdvancedListComponent
    {
        public int Id { get; set; }
        public string Label { get; set; }
        public bool IsEnabled { get; set; } = true;

        public static AdvancedMenuSection Create(int id, string label, bool isEnabled)
        {
            return new AdvancedMenuSection { Id = id, Label = label, IsEnabled = isEnabled };
        }
    }

    /// <summary>Holds the views of one row; subclasses add their own.</summary>
    public class AdvancedMenuListItemHolder
    {
        public TextView LabelView { get; set; }
    }
}
