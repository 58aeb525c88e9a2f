/*
 * Sends JSON over HTTP POST, optionally gzip-compressed, and probes a host with a GET ping.
 * WebPostBlob and WebPostString build a request and hand it to Submit, which writes the body
 * through WriteStringToStream unless the method is GET, then waits for the response; each public
 * call blocks its caller until the exchange ends. GZip is used only when the platform reports
 * support, and the content type follows that choice. TestPing turns response headers into a
 * dictionary and maps web failures to an empty one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Xamarin.InsightsCore
{
	internal enum WebPosterCompression
	{
		None,
		GZip
	}

	internal class WebPoster40 : IWebPoster
	{
		#region IWebPoster implementation

		public void WebPostBlob (string host, string apiKey, ApiBlob blob)
		{
			// The URL is the host followed by the blob's API path for this key; the body goes out
			// with the default GZip compression.
			WebPostString (host + blob.GetApiPath (apiKey), blob.DataString);
		}

		/// <summary>
		/// Runs the whole exchange on a task, so failures reach the caller wrapped in an
		/// AggregateException when it waits or reads Result.
		/// </summary>
		static Task<WebResponse> Submit (WebRequest request, string json, WebPosterCompression compressionType = WebPosterCompression.None)
		{
			return Task.Factory.StartNew (() => {
				// The body must be fully written and its stream closed before the response is
				// requested; GET requests carry no body and skip this step.
				if (request.Method != "GET") {
					Task.Factory.FromAsync (request.BeginGetRequestStream, result => {
						using (Stream requestStream = request.EndGetRequestStream (result)) {
							WriteStringToStream (requestStream, json, compressionType);
						}
					}, null).Wait ();
				}

				return Task.Factory.FromAsync<WebResponse> (request.BeginGetResponse, response => request.EndGetResponse (response), null).Result;
			});
		}

		public void WebPostString (string endpoint, string json, WebPosterCompression compressionType = WebPosterCompression.GZip)
		{
			HttpWebRequest request = HttpWebRequest.Create (endpoint) as HttpWebRequest;
			request.Method = "POST";

			Device.PlatformServices.LogDebug ("sending to " + endpoint + ": " + json);

			// Android Bug http://code.google.com/p/android/issues/detail?id=22341&can=1&q=405&colspec=ID%20Type%20Status%20Owner%20Summary%20Stars
			if(!Device.PlatformServices.IsCompressedStreamSupported ())
			{
				// Without platform support the body is sent as plain UTF-8 JSON even when GZip was
				// asked for.
				compressionType = WebPosterCompression.None;
			}

			switch (compressionType) {
			case WebPosterCompression.None:
				request.ContentType = "application/json";
				break;
			case WebPosterCompression.GZip:
				request.ContentType = "application/x-gzip";
				break;
			}

			Task<WebResponse> response = Submit (request, json, compressionType);
			response.Wait();
			using (WebResponse rr = response.Result) {
				// The response is disposed once its headers are logged.
				Device.PlatformServices.LogDebug ("response headers: " + rr.Headers);
			}
		}
		
		public IDictionary<string, string> TestPing (string host)
		{
			Device.PlatformServices.LogDebug ("Trying ping: " + host + "/ping");
			try
			{
				HttpWebRequest request = HttpWebRequest.Create (host + "/ping") as HttpWebRequest;
				if (request == null) {
					return new Dictionary<string, string> ();
				}

				request.Method = "GET";
				
				// Being a GET, the empty body is never written, and the default None compression
				// does not matter.
				Task<WebResponse> response = Submit (request, "");
				response.Wait();
				using (WebResponse rr = response.Result) {
					var dict = new Dictionary<string, string> ();
					foreach (var key in rr.Headers.AllKeys) {
						dict [key] = rr.Headers [key];
					}
					return dict;
				}
			}
			catch (WebException)
			{
				return new Dictionary<string, string> ();
			}
			catch (AggregateException ex)
			{
				// Only a WebException as the first inner exception counts as a failed ping; any
				// other failure propagates.
				if (ex.Flatten ().InnerException is WebException) {
					return new Dictionary<string, string> ();
				}
				throw;
			}
		}
		#endregion

		static void WriteStringToStream (Stream stream, string content, WebPosterCompression compressionType)
		{
			switch (compressionType) {
			case WebPosterCompression.None:
			{
				// GetBytes emits no byte-order mark, so the body is the bare UTF-8 text.
				UTF8Encoding encoding = new UTF8Encoding ();
				byte[] body = encoding.GetBytes (content);

				stream.Write (body, 0, body.Length);
				stream.Flush ();
			}
				break;
			case WebPosterCompression.GZip:
			{
				var bytes = System.Text.Encoding.UTF8.GetBytes(content);
				
				// Disposing the compressing stream writes its trailer and closes the request
				// stream with it, so no flush follows.
				using (var zipStream = Device.PlatformServices.GetCompressedStream (stream, States.CompressionMode.Compress)) {
					zipStream.Write (bytes, 0, bytes.Length);
				}
			}
				break;
			default:
				throw new Exception("Unknown compressionType: " + compressionType);
			}
		}
	}
}
