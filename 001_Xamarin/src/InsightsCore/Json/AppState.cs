namespace Xamarin.InsightsCore.Json
{
	/// <summary>
	/// State of the app when an exception is reported; MemoryUse is in kB.
	/// </summary>
	class AppState
	{
		public bool Backgrounded;

		public int MemoryUse;

		public string Orientation;
	}
}
