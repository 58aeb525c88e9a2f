/*
 * Tracks whether the app is in the foreground by listening to Android activity lifecycle callbacks
 * and reducing them to one backgrounded flag. The constructor schedules registration ten seconds
 * later, and CheckForApplication then retries every 100 ms until the application context is
 * available. Pause, stop and save-state mark the app backgrounded, while create, start and resume
 * mark it foregrounded. Destroying any activity raises Terminating.
 */
using System;
using Android.App;
using Android.OS;
using Android.Runtime;

namespace Xamarin.InsightsCore
{
	class BackgroundManager : Java.Lang.Object, Application.IActivityLifecycleCallbacks
	{
		readonly Android.Content.Context context;
		public bool IsBackgrounded;

		public BackgroundManager (Android.Content.Context context)
		{
			if ((int)Build.VERSION.SdkInt < 14) {
				return;
			}

			this.context = context;
			IsBackgrounded = false;
			// The continuation runs on a thread-pool thread once the delay elapses, so
			// registration happens off the calling thread.
			System.Threading.Tasks.Task.Delay (10000).ContinueWith (task => CheckForApplication ());
		}

		public void OnActivityCreated (Activity activity, Bundle savedInstanceState)
		{
			EmitBackgroundChange (false);
		}

		public void OnActivityDestroyed (Activity activity)
		{
			Terminating (this, new EventArgs ());
		}

		public void OnActivityPaused (Activity activity)
		{
			EmitBackgroundChange (true);
		}

		public void OnActivityResumed (Activity activity)
		{
			EmitBackgroundChange (false);
		}

		public void OnActivitySaveInstanceState (Activity activity, Bundle outState)
		{
			EmitBackgroundChange (true);
		}

		public void OnActivityStarted (Activity activity)
		{
			EmitBackgroundChange (false);
		}

		public void OnActivityStopped (Activity activity)
		{
			EmitBackgroundChange (true);
		}

		public event EventHandler<BackgroundedChangedEventArgs> BackgroundedChanged;

		public event EventHandler<EventArgs> Terminating;

		void CheckForApplication ()
		{
			var mainApplication = context.ApplicationContext as Application;
			if (mainApplication != null) {
				if ((int)Build.VERSION.SdkInt >= 14) {
					mainApplication.RegisterActivityLifecycleCallbacks (this);
					return;
				}
			} else {
				// Keeps polling until ApplicationContext can be cast to Application, with no limit
				// on the number of retries.
				System.Threading.Tasks.Task.Delay (100).ContinueWith (task => CheckForApplication ());
			}
		}

		void EmitBackgroundChange (bool state)
		{
			// Repeated calls with the same state are absorbed here, so a pause followed by a stop
			// raises only one BackgroundedChanged event.
			if (state == IsBackgrounded)
				return;

			IsBackgrounded = state;

			if (BackgroundedChanged == null)
				return;

			try {
				BackgroundedChanged (this, new BackgroundedChangedEventArgs (IsBackgrounded));
			} catch (NullReferenceException) {
				// Can happen if the event is dereferenced at the same time the underlying object is finalized.
			}
		}
	}
}
