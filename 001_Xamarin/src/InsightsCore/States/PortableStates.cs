/*
 * String values for device orientation and network type, a coarse network cost scale, and the
 * direction flag passed to IPlatformServices.GetCompressedStream.
 */
namespace Xamarin.InsightsCore.States
{
	static class Orientation
	{
		public const string Landscape = "landscape";
		public const string Portrait = "portrait";
		public const string LandscapeFlipped = "landscapeFlipped";
		public const string PortraitFlipped = "portraitFlipped";
		public const string FaceUp = "faceUp";
		public const string FaceDown = "faceDown";
		public const string Unknown = "unknown";
	}

	static class Network
	{
		public const string Wifi = "wifi";
		public const string Cellular = "cellular";
		public const string Roaming = "roaming";
		public const string None = "none";
		public const string Unknown = "unknown";
		public const string Connected = "connected";
	}

	/// <summary>
	/// Coarse network cost levels, running from Unlimited through Limited and Expensive to None.
	/// </summary>
	enum FuzzyNetworkState
	{
		Unlimited,
		Limited,
		Expensive,
		None
	}

	enum CompressionMode
	{
		Compress,
		Decompress
	}
}
