// Stand-in for Newict.Xamarin.Android.v17.Widget.ITitleProvider: page titles for a TabPageIndicator.
namespace Newict.Xamarin.Android.v17.Widget
{
    /// <summary>Implemented by a pager adapter to give the indicator the title of each page.</summary>
    public interface ITitleProvider
    {
        string GetTitle(int position);
    }
}
