// Stand-in for Garrolia.Xamarin.Android.v17.Media.MediaPlayerHelper: plays a short raw sound resource.
using Android.Content;
using Android.Util;

namespace Garrolia.Xamarin.Android.v17.Media
{
    public static class MediaPlayerHelper
    {
        /// <summary>The host has no audio output, so the sound is only logged by its resource id.</summary>
        public static void PlaySound(Context context, int resourceId)
        {
            Log.Debug("MediaPlayerHelper", "PlaySound 0x" + resourceId.ToString("X8"));
        }
    }
}
