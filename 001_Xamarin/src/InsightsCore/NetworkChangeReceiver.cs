/*
 * Broadcast receiver that relays Android connectivity-change broadcasts as a NetworkChanged event.
 * Register and UnRegister share a lock and an isRegistered flag, so repeated calls to either do
 * nothing and the two cannot interleave.
 */
using System;
using Android.Content;
using Android.Net;
using Android.Runtime;

namespace Xamarin.InsightsCore
{
	class NetworkChangeReceiver : BroadcastReceiver
	{
		readonly Context context;
		bool isRegistered;
		object syncRoot;

		public event EventHandler<EventArgs> NetworkChanged;

		public NetworkChangeReceiver (Context context)
		{
			this.context = context;
			syncRoot = new object ();
		}

		public void Register ()
		{
			lock (syncRoot) {
				if (isRegistered) {
					return;
				}

				try {
					context.RegisterReceiver (this, new IntentFilter (ConnectivityManager.ConnectivityAction));
					isRegistered = true;
				} catch (Exception) {
					// Any registration failure is reported as InvalidAndroidContext, and
					// isRegistered stays false so a later Register can try again.
					throw new InvalidAndroidContext ();
				}
			}
		}

		public void UnRegister ()
		{
			lock (syncRoot) {
				if (!isRegistered) {
					return;
				}

				context.UnregisterReceiver (this);
				isRegistered = false;
			}
		}

		public override void OnReceive (Context context, Intent intent)
		{
			if (NetworkChanged == null)
				return;

			try {
				// Subscribers receive null, not EventArgs.Empty, as the event arguments.
				NetworkChanged (this, null);
			} catch (NullReferenceException) {
				// Can happen if the event is dereferenced at the same time the underlying object is finalized.
			}
		}
	}
}
