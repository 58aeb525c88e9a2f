// Stand-in for Mono.Android namespaces the app imports without using their types (Views.Animations, Views.InputMethods, Media, Renderscripts); one type each so the namespace exists.
namespace Android.Views.Animations
{
	public abstract partial class Animation : Java.Lang.Object
	{
	}
}

namespace Android.Views.InputMethods
{
	public partial class InputMethodManager : Java.Lang.Object
	{
	}
}

namespace Android.Media
{
	public partial class AudioManager : Java.Lang.Object
	{
	}
}

namespace Android.Renderscripts
{
	public partial class RenderScript : Java.Lang.Object
	{
	}
}
