/*
 * Times a named tracking operation and hands its data to a callback when it ends. The stopwatch
 * starts on construction; Stop records the elapsed milliseconds in the data dictionary under
 * X-Xamarin-Duration and raises the finished event once; Dispose calls Stop if it has not run.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.InsightsCore
{
    class TrackAlreadyFired : Exception { }

    class TrackHandleReadyEventArgs : EventArgs
    {
        public readonly string Uid;
        public readonly IDictionary<string, string> Table;
        public TrackHandleReadyEventArgs(string uid, IDictionary<string, string> table)
        {
            Uid = uid;
            Table = table;
        }
    }

    class TrackHandle : ITrackHandle
    {
		readonly IDictionary<string, string> dataStore;
		readonly TrackHandleReadyEvent finishedEvent;
        readonly string identifier;
        readonly IStopwatch timer;
		
		bool finished;

		public TrackHandle (string identifier, IDictionary<string, string> dataStore = null, TrackHandleReadyEvent finishedEvent = null)
		{
			this.identifier = identifier;
			this.dataStore = dataStore ?? new Dictionary<string, string> ();
			this.finishedEvent = finishedEvent;
			finished = false;
            timer = Device.PlatformServices.GetStopwatch();
            Start();
		}

		public void Start ()
        {
            // Calling Start before Stop discards the time elapsed so far; after Stop it throws.
            if (finished)
                throw new TrackAlreadyFired();
			timer.Restart ();
		}

		public void Stop ()
        {
            // The duration is written before the finished check, so a second Stop overwrites it
            // and then throws TrackAlreadyFired.
            timer.Stop();
            dataStore["X-Xamarin-Duration"] = timer.ElapsedMilliseconds.ToString();

			if (finished)
				throw new TrackAlreadyFired ();
			
			finished = true;
			
			if (finishedEvent == null)
				return;
			
			// Exceptions from handlers are swallowed, so Stop completes with finished set.
			try {
				var args = new TrackHandleReadyEventArgs (identifier, dataStore);
				finishedEvent (this, args);
			} catch (Exception e) {
				// Lets be nice and embrace the .NET framework design guidelines.
			}
		}

		/// <summary>
		/// Returns the dictionary the handle writes to, so callers see the duration entry.
		/// </summary>
		public IDictionary<string, string> Data {
			get { return dataStore; }
		}

		public void Dispose ()
		{
			// A handle stopped explicitly and then disposed is not stopped a second time.
			if (!finished)
				Stop ();
		}
	}
}
