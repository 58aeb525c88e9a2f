// Stand-in for the parts of Newict.Xamarin.Android.v17 and Garrolia.Xamarin.Android.v17 that the app imports but uses nothing from.
namespace Newict.Xamarin.Android.v17
{
    internal static class NamespaceMarker { }
}

namespace Newict.Xamarin.Android.v17.Adapter
{
    internal static class NamespaceMarker { }
}

namespace Newict.Xamarin.Android.v17.Controller
{
    internal static class NamespaceMarker { }
}

namespace Garrolia.Xamarin.Android.v17.Graphics
{
    internal static class NamespaceMarker { }
}
