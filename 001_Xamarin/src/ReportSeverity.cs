namespace Xamarin
{
	/// <summary>
	/// Severity attached to a reported exception.
	/// </summary>
	public enum ReportSeverity
	{
		Warning,
		Error
	}
}
