namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Java's default uncaught-exception handler: passes exceptions that end a Java thread on as
	/// NativeUnhandledException events.
	/// </summary>
	class NativeUnhandledExceptionHandler : Java.Lang.Object, Java.Lang.Thread.IUncaughtExceptionHandler
	{
		public event NativeUnhandledExceptionEvent NativeUnhandledException;

		public void UncaughtException (Java.Lang.Thread thread, Java.Lang.Throwable ex)
		{
			var handler = NativeUnhandledException;
			if (handler != null)
				handler (this, new PortableUnhandledExceptionEventArgs (ex));
		}
	}
}
