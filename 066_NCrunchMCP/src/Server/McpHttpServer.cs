using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace NCrunch.MCP
{
	/// <summary>
	/// MCP over HTTP on http://address:port/: each POST carries one JSON-RPC message and gets its
	/// answer as application/json (202 with no body for a notification). Every request must carry
	/// "Authorization: Bearer &lt;secret&gt;"; others get 401. Requests are answered one at a time.
	/// </summary>
	public class McpHttpServer
	{
		private readonly string _prefix;
		private readonly string _secret;
		private readonly TextWriter _out;
		private readonly TextWriter _err;
		private readonly IMcpSessionHost _host;
		private readonly McpJsonRpcDispatcher _dispatcher;

		public McpHttpServer(string addressAndPort, string secret, TextWriter output, TextWriter err, IMcpSessionHost host)
		{
			if (addressAndPort.IndexOf(':') <= 0)
				throw new ArgumentException("HTTP mode requires an address:port, for example 127.0.0.1:8080");

			if (string.IsNullOrEmpty(secret))
				throw new ArgumentException("HTTP mode requires a secret");

			_prefix = "http://" + addressAndPort + "/";
			_secret = secret;
			_out = output;
			_err = err;
			_host = host;
			_dispatcher = new McpJsonRpcDispatcher(host, err);
		}

		/// <summary>
		/// Returns once the answer to a shutdown request has been sent, after the host has stopped
		/// its sessions.
		/// </summary>
		public void Run()
		{
			using (var listener = new HttpListener())
			{
				listener.Prefixes.Add(_prefix);
				listener.Start();
				_out.WriteLine("NCrunch MCP server listening on " + _prefix);
				_out.Flush();

				while (!_host.IsServerShutdownRequested)
				{
					var context = listener.GetContext();
					try
					{
						handle(context);
					}
					catch (Exception ex)
					{
						_err.WriteLine("MCP HTTP request failed: " + ex);
					}
				}

				listener.Stop();
			}

			_err.WriteLine("NCrunch MCP server shutting down");
			_host.Shutdown();
		}

		private void handle(HttpListenerContext context)
		{
			var response = context.Response;
			try
			{
				if (context.Request.Headers["Authorization"] != "Bearer " + _secret)
				{
					response.StatusCode = (int)HttpStatusCode.Unauthorized;
					return;
				}

				// No server-initiated stream is offered, so only POST is served.
				if (context.Request.HttpMethod != "POST")
				{
					response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
					response.AddHeader("Allow", "POST");
					return;
				}

				string message;
				using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
					message = reader.ReadToEnd();

				var answer = _dispatcher.Dispatch(message);
				if (answer == null)
				{
					response.StatusCode = (int)HttpStatusCode.Accepted;
					return;
				}

				var body = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
				response.ContentType = "application/json";
				response.ContentLength64 = body.Length;
				response.OutputStream.Write(body, 0, body.Length);
			}
			finally
			{
				response.Close();
			}
		}
	}
}
