using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NCrunch.MCP
{
	/// <summary>
	/// Answers one JSON-RPC 2.0 message for either transport: initialize, ping, tools/list and
	/// tools/call go to the session host; notifications get no answer. A failing tool becomes a
	/// result with isError set, as MCP expects, while protocol faults become JSON-RPC errors.
	/// </summary>
	public class McpJsonRpcDispatcher
	{
		public const int ParseError = -32700;
		public const int InvalidRequest = -32600;
		public const int MethodNotFound = -32601;
		public const int InvalidParams = -32602;
		public const int InternalError = -32603;

		private const string LatestProtocolVersion = "2025-06-18";
		private static readonly string[] SupportedProtocolVersions = { "2024-11-05", "2025-03-26", LatestProtocolVersion };

		private readonly IMcpSessionHost _host;
		private readonly TextWriter _err;

		public McpJsonRpcDispatcher(IMcpSessionHost host, TextWriter err)
		{
			_host = host;
			_err = err;
		}

		/// <summary>
		/// Returns the response to send, or null when the message was a notification.
		/// </summary>
		public JObject Dispatch(string message)
		{
			JToken request;
			try
			{
				// Strings are kept as written, so tool arguments that look like dates reach the
				// engine unchanged.
				using (var reader = new JsonTextReader(new StringReader(message)) { DateParseHandling = DateParseHandling.None })
				{
					request = JToken.ReadFrom(reader);
					if (reader.Read())
						throw new JsonReaderException("Additional text after the JSON-RPC message");
				}
			}
			catch (JsonException ex)
			{
				return createError(null, ParseError, "Parse error: " + ex.Message);
			}

			var requestObject = request as JObject;
			var method = requestObject?["method"] as JValue;
			if (requestObject == null || method == null || method.Type != JTokenType.String)
				return createError(requestObject?["id"], InvalidRequest, "Invalid Request");

			var id = requestObject["id"];
			var isNotification = id == null;

			try
			{
				var result = call((string)method, requestObject["params"] as JObject);
				if (isNotification)
					return null;

				if (result == null)
					return createError(id, MethodNotFound, "Method not found: " + method);

				return new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };
			}
			catch (McpInvalidParamsException ex)
			{
				return isNotification ? null : createError(id, InvalidParams, ex.Message);
			}
			catch (Exception ex)
			{
				_err.WriteLine("MCP request '" + method + "' failed: " + ex);
				return isNotification ? null : createError(id, InternalError, ex.Message);
			}
		}

		/// <summary>
		/// Null for a method this server does not know.
		/// </summary>
		private JToken call(string method, JObject parameters)
		{
			switch (method)
			{
				case "initialize":
					return initialize(parameters);
				case "ping":
					return new JObject();
				case "tools/list":
					return new JObject { ["tools"] = JToken.FromObject(_host.GetToolDefinitions()) };
				case "tools/call":
					return callTool(parameters);
				default:
					// Notifications such as notifications/initialized need no action.
					return method.StartsWith("notifications/", StringComparison.Ordinal) ? new JObject() : null;
			}
		}

		/// <summary>
		/// Agrees to the client's protocol version when it is one this server speaks, otherwise
		/// offers the latest.
		/// </summary>
		private JToken initialize(JObject parameters)
		{
			var requestedVersion = parameters?.Value<string>("protocolVersion");
			return new JObject
			{
				["protocolVersion"] = SupportedProtocolVersions.Contains(requestedVersion) ? requestedVersion : LatestProtocolVersion,
				["capabilities"] = new JObject { ["tools"] = new JObject() },
				["serverInfo"] = new JObject
				{
					["name"] = "NCrunch",
					["version"] = typeof(McpJsonRpcDispatcher).Assembly.GetName().Version.ToString()
				}
			};
		}

		private JToken callTool(JObject parameters)
		{
			var name = parameters?["name"];
			if (name == null || name.Type != JTokenType.String)
				throw new McpInvalidParamsException("tools/call requires a tool name");

			var arguments = parameters["arguments"];
			if (arguments != null && arguments.Type != JTokenType.Null && !(arguments is JObject))
				throw new McpInvalidParamsException("tools/call arguments must be an object");

			try
			{
				return JToken.FromObject(_host.CallTool((string)name, arguments as JObject));
			}
			catch (Exception ex)
			{
				_err.WriteLine("MCP tool '" + name + "' failed: " + ex.Message);
				return new JObject
				{
					["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = ex.Message }),
					["isError"] = true
				};
			}
		}

		private static JObject createError(JToken id, int code, string message)
		{
			return new JObject
			{
				["jsonrpc"] = "2.0",
				["id"] = id ?? JValue.CreateNull(),
				["error"] = new JObject { ["code"] = code, ["message"] = message }
			};
		}

		private class McpInvalidParamsException : Exception
		{
			public McpInvalidParamsException(string message) : base(message)
			{
			}
		}
	}
}
