/*
 * Contract for an injectable source of unhandled-exception events, passed to
 * IPlatformServices.InjectMockEventEmitter.
 */
using System;

namespace Xamarin.InsightsCore
{
	internal interface IMockUnhandledExceptionEventEmitter
	{
		event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;
	}
}
