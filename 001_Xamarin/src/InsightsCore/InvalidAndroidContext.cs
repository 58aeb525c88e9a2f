/*
 * Exception type that NetworkChangeReceiver throws when registering the receiver on its context
 * fails.
 */
using System;

namespace Xamarin.InsightsCore
{
	class InvalidAndroidContext : Exception
	{
		public InvalidAndroidContext ()
		{
		}
	}
}
