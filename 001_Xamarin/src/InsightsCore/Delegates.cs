/*
 * Delegate types for unhandled-exception events, ready track handles and a callback taking a web
 * post's returned string.
 */
namespace Xamarin.InsightsCore
{
	internal delegate void NativeUnhandledExceptionEvent (object source, PortableUnhandledExceptionEventArgs e);

	internal delegate void TrackHandleReadyEvent (object source, TrackHandleReadyEventArgs e);

	internal delegate void WebPostBlobWithCallbackCallback (string returnValue);
}
