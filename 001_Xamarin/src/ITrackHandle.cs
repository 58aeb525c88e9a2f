using System;

namespace Xamarin
{
	/// <summary>
	/// Handle for a timed track. Disposing it ends the track's lifetime.
	/// </summary>
	public interface ITrackHandle : IDisposable
	{
		void Start ();

		void Stop ();

	    /// <summary>
	    /// Gets an editable IDictionary to modify the data associated with this track over all
		/// of its lifetime.  Items put here will be part of the Data for when the track is
		/// started and when it is stopped.  This supports partial functioning for partial tracks.
	    /// </summary>
	    /// <value>The data.</value>
	    System.Collections.Generic.IDictionary<string,string> Data { get; }
	}
}
