/*
 * Contract for posting blobs or JSON strings to an endpoint and pinging a host to read its
 * response headers.
 */
using System.Collections.Generic;

namespace Xamarin.InsightsCore
{
	internal interface IWebPoster
	{
		void WebPostBlob (string host, string apikey, ApiBlob blob);

		void WebPostString (string endpoint, string json, WebPosterCompression compressionType = WebPosterCompression.GZip);

		IDictionary<string, string> TestPing (string host);
	}
}
