using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Decides whether WebApi may talk to the server: the network must be up, the server must
	/// answer the ping with Resources.PingOkayReply, and only an unlimited network is used unless
	/// communication is forced.
	/// </summary>
	internal class NetworkAvailability
	{
		readonly IWebPoster poster;

		readonly CachedString lastCommunicationTime;

		FuzzyNetworkState networkState;

		public NetworkAvailability (IWebPoster poster)
		{
			this.poster = poster;
			networkState = FuzzyNetworkState.Unlimited;
			lastCommunicationTime = new CachedString (Resources.StoredLastCommunicationTime, true);
			IsActive = true;
		}

		public volatile bool IsActive;

		public bool ForceCommunication { get; set; }

		/// <summary>
		/// A network change makes sending possible again after a failed flush.
		/// </summary>
		public FuzzyNetworkState NetworkState {
			set {
				networkState = value;
				IsActive = value != FuzzyNetworkState.None;
			}
		}

		/// <summary>
		/// Unix time of the last successful post, kept on disk.
		/// </summary>
		public int LastCommunicationTime {
			set { lastCommunicationTime.Update (value.ToString ()); }
		}

		public bool TestCommunication (string host)
		{
			if (!IsActive || (networkState != FuzzyNetworkState.Unlimited && !ForceCommunication))
				return false;

			var reply = poster.TestPing (host);
			if (!reply.ContainsKey (Resources.PingOkayReply))
				return false;

			if (reply.ContainsKey (Resources.PingRequestDeviceInfoReply))
				MessageBus.Publish (MessageBusEvent.SendDeviceInfo);
			return true;
		}
	}
}
