/*
 * Sends one HTTP request per call with keep-alive off and returns the response body as bytes, or
 * null on failure. GET and plain POST read the whole body through readResponse, and HttpPostForm
 * URL-encodes its fields and delegates to HttpPost. HttpPostFile streams a multipart body and
 * accepts only a 200 reply of at most 128 bytes.
 */
namespace JalsaLix.Model.Client
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Net;
	using System.Text;
	using System.Web;

	public class WebActionService : IWebActionService
	{
		/// <summary>
		/// Reads in chunks of 10000 bytes until Read returns 0. The stream and the response are
		/// closed in the finally block even if a read fails.
		/// </summary>
		private byte[] readResponse(WebResponse response)
		{
			using (var responseStream = response.GetResponseStream())
			{
				var ms = new MemoryStream();
				var buffer = new byte[10000];

				try
				{
					var remainingBytes = responseStream.Read(buffer, 0, buffer.Length);
					while (remainingBytes > 0)
					{
						ms.Write(buffer, 0, remainingBytes);
						remainingBytes = responseStream.Read(buffer, 0, buffer.Length);
					}
				}
				finally
				{
					responseStream.Close();
					response.Close();
				}

				return ms.ToArray();
			}
		}

		public byte[] HttpGet(string url, int timeout)
		{
			var req = (HttpWebRequest)WebRequest.Create(url);
			req.Method = "GET";
			req.Timeout = timeout;
			req.KeepAlive = false; // This is a single request.

			WebResponse response = null;
			try
			{
				response = req.GetResponse();
			}
			catch (WebException webException)
			{
				// Treat 30x error redirects as success.
				response = webException.Response;
				// Any error response that carries a body is read and returned like a success; only
				// a WebException without a response, such as a connection failure, yields null.
				if (response == null)
				{
					return null;
				}
			}
			catch (Exception)
			{
				if (response != null)
				{
					((IDisposable)response).Dispose();
				}
				return null;
			}

			var result = readResponse(response);
			((IDisposable)response).Dispose();
			return result;
		}

		public byte[] HttpPost(string url, string postData, int timeout)
		{
			// Encoded as ASCII, so any character outside ASCII becomes '?'; HttpPostForm
			// URL-encodes its data first, so its data stays within ASCII.
			byte[] postBuffer = Encoding.ASCII.GetBytes(postData);
			var req = (HttpWebRequest)WebRequest.Create(url);
			req.Method = "POST";
			req.ContentType = "application/x-www-form-urlencoded";
			req.ContentLength = postBuffer.Length;
			req.Timeout = timeout;
			req.KeepAlive = false; // This is a single request.

			WebResponse response = null;
			try
			{
				using (var postStream = req.GetRequestStream())
				{
					postStream.Write(postBuffer, 0, postBuffer.Length);
					postStream.Close();
					response = req.GetResponse();
				}
			}
			catch (WebException webException)
			{
				// Treat 30x error redirects as success.
				response = webException.Response;
				if (response == null)
				{
					return null;
				}
			}
			catch (Exception)
			{
				if (response != null)
				{
					((IDisposable)response).Dispose();
				}
				return null;
			}

			var result = readResponse(response);
			((IDisposable)response).Dispose();
			return result;
		}

		public byte[] HttpPostFile(string url, IDictionary<string, string> formValues, Stream file, int timeout)
		{
			// A fresh GUID in the boundary keeps it from appearing inside the field values or the
			// file bytes.
			var boundary = "NCrunch" + Guid.NewGuid().ToString("N");

			// Write the POST request into a StringBuilder first, because it
			// makes it easier to work with and we know that it will fit entirely
			// into memory.
			var post = new StringBuilder();

			foreach (var item in formValues)
			{
				// A CR, LF or quote in a name would break the Content-Disposition line; values are
				// not checked.
				if (item.Key.IndexOfAny(new[] { '\r', '\n', '"' }) >= 0)
				{
					throw new ArgumentException("Invalid form field name.");
				}

				post.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + item.Key + "\"\r\n\r\n");
				post.Append(item.Value);
				post.Append("\r\n");
			}

			// Only the bytes from the stream's current position to its end are sent, and that
			// count is announced in the part header.
			long fileLength = file.Length - file.Position;
			post.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"report\"; filename=\"report.enc\"\r\n");
			post.Append("Content-Type: application/octet-stream\r\nContent-Length: " +
				fileLength.ToString(CultureInfo.InvariantCulture) + "\r\n\r\n");

			var postHeaderBytes = Encoding.UTF8.GetBytes(post.ToString());
			var postFooterBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
			// Caps the header text plus the footer at 64 KB.
			if (postHeaderBytes.Length + postFooterBytes.Length > 64 * 1024)
			{
				throw new ArgumentException("Report metadata is too large.");
			}

			// Perform the POST.
			var req = (HttpWebRequest)WebRequest.Create(url);
			req.Method = "POST";
			req.ContentType = "multipart/form-data; boundary=" + boundary;
			// With write buffering off, this length must exactly match what is written, for
			// example 300 header bytes + 5000 file bytes + 50 footer bytes = 5350.
			req.ContentLength = postHeaderBytes.Length + fileLength + postFooterBytes.Length;
			req.Timeout = timeout;
			req.ReadWriteTimeout = timeout;
			// Redirects are not followed, so a 3xx reply fails the OK test and returns null.
			req.AllowAutoRedirect = false;
			req.AllowWriteStreamBuffering = false;
			req.KeepAlive = false; // This is a single request.

			try
			{
				using (var requestStream = req.GetRequestStream())
				{
					requestStream.Write(postHeaderBytes, 0, postHeaderBytes.Length);
					file.CopyTo(requestStream);
					requestStream.Write(postFooterBytes, 0, postFooterBytes.Length);
				}

				using (var response = (HttpWebResponse)req.GetResponse())
				{
					using (var responseStream = response.GetResponseStream())
					{
						using (var output = new MemoryStream())
						{
							if (response.StatusCode != HttpStatusCode.OK)
							{
								// Nothing in this status code range is success.
								return null;
							}

							var buffer = new byte[128];
							int amount;
							while ((amount = responseStream.Read(buffer, 0, buffer.Length)) != 0)
							{
								// A reply totalling more than 128 bytes returns null instead of a
								// truncated body.
								if (output.Length + amount > 128)
								{
									// Too much data.
									return null;
								}

								output.Write(buffer, 0, amount);
							}

							return output.ToArray();
						}
					}
				}
			}
			catch (WebException ex)
			{
				if (ex.Response != null)
				{
					ex.Response.Close();
				}

				return null;
			}
			finally
			{
				// Aborting in the finally block releases the connection on every path, including
				// the early returns.
				req.Abort();
			}
		}

		public byte[] HttpPostForm(string url, IDictionary<string, string> formValues, int timeout)
		{
			var postData = new StringBuilder();
			foreach (var value in formValues)
			{
				// Each pair is URL-encoded and followed by '&', and the trailing '&' is trimmed;
				// for example, a field "a" with value "1 2" becomes "a=1+2".
				postData.Append(HttpUtility.UrlEncode(value.Key) + "=" + HttpUtility.UrlEncode(value.Value));
				postData.Append("&");
			}

			return HttpPost(url, postData.ToString().TrimEnd('&'), timeout);
		}
	}
}
