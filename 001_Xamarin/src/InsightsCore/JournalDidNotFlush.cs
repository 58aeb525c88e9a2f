/*
 * Defines the exception WebApi.FlushJournal throws after a failed post, carrying the underlying
 * error as its inner exception.
 */
using System;
using System.Collections.Concurrent;
using Xamarin.InsightsCore.States;
using System.IO.Compression;

namespace Xamarin.InsightsCore
{
	internal class JournalDidNotFlush : Exception
	{
		public JournalDidNotFlush (string message, Exception exception):base (message, exception)
		{
		}
	}
}
