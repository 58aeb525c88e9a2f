/*
 * Wraps streams in GZip and runs a one-time self-test of whether the platform's compression
 * actually round-trips data. The test compresses a short UTF-8 sample through
 * Device.PlatformServices, checks the output differs from the input, decompresses it and compares
 * the result with the sample. Two static flags cache the outcome, so later calls skip the work.
 */
using System;
using System.Text;
using System.IO;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
	internal static class CompressionHandler
	{
		/// <summary>
		/// Any mode other than Compress is treated as Decompress; the returned GZipStream wraps the
		/// caller's stream.
		/// </summary>
		public static Stream GetCompressedStream (Stream stream, CompressionMode mode)
		{
			var compressor = new System.IO.Compression.GZipStream (stream, mode == CompressionMode.Compress ? System.IO.Compression.CompressionMode.Compress : System.IO.Compression.CompressionMode.Decompress);
			return compressor;
		}
		
		static bool ByteArrayEquals (byte[] arr1, byte[] arr2)
		{
			if (arr1.Length != arr2.Length)
				return false;
			
			for (int i = 0; i < arr1.Length && i < arr2.Length; ++i) {
				if (arr1 [i] != arr2 [i])
					return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// checkPerformed is set in the finally block, so the result from any path, an exception
		/// included, is returned by every later call.
		/// </summary>
		static bool checkPerformed = false;
		static bool cachedCheckResult = false;
		public static bool PerformCompressionCheck ()
		{
			if (checkPerformed)
				return cachedCheckResult;
			
			try {
				var control = Encoding.UTF8.GetBytes ("hello world");
				
				var initialStream = new MemoryStream ();
				
				var finalStream = new MemoryStream ();
				
				var compressionStream = Device.PlatformServices.GetCompressedStream (initialStream, CompressionMode.Compress);
				
				compressionStream.Write (control,
				                         0,
				                         control.Length); 
				
				compressionStream.Flush ();
				
				byte[] testBytes = initialStream.ToArray ();
				
				// Output identical to the input means no compression happened, so the check fails.
				if (ByteArrayEquals (control, testBytes)) {
					cachedCheckResult = false;
					return cachedCheckResult;
				}
				    
                // The decompressor must read from the start of the buffer the compressor filled.
                initialStream.Seek (0, SeekOrigin.Begin);
				
				var decompressionStream = Device.PlatformServices.GetCompressedStream (initialStream, CompressionMode.Decompress);
				
				decompressionStream.CopyTo (finalStream);
                    
                byte[] testResult = finalStream.ToArray ();
                
                cachedCheckResult = ByteArrayEquals (control, testResult);
                return cachedCheckResult;

			} catch (Exception) {
				
				cachedCheckResult = false;
				return cachedCheckResult;
			} finally {
				checkPerformed = true;
			}
			
		}
	}
}
