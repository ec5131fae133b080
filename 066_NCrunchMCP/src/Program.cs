/*
 * Picks the transport from the arguments. "/http address:port secret" runs an HTTP server, and
 * anything else runs JSON-RPC over standard input and output. Both transports get a session host
 * built from the full argument array. An exception is written to standard error and exit code 1 is
 * returned.
 */
using System;
using Newtonsoft.Json.Linq;
using nCrunch.Client.MCP;

namespace NCrunch.MCP
{
	public class Program
	{
		public static int Main(string[] args)
		{
			try
			{
				if (args.Length != 0 && string.Equals(args[0], "/http", StringComparison.OrdinalIgnoreCase))
				{
					if (args.Length != 3)
						throw new InvalidOperationException("HTTP mode requires: /http address:port secret");

					new McpHttpServer(args[1], args[2], Console.Out, Console.Error, new McpSessionHost(args, false)).Run();
				}
				else
				{
					new McpJsonRpcServer(Console.In, Console.Out, Console.Error, new McpSessionHost(args, true)).Run();
				}
				return 0;
			}
			catch (Exception exception)
			{
				Console.Error.WriteLine(exception);
				return 1;
			}
		}
	}

	public interface IMcpSessionHost
	{
		McpToolDefinition[] GetToolDefinitions();

		bool IsServerShutdownRequested { get; }

		McpToolCallResult CallTool(string name, JObject arguments);

		void Shutdown();
	}
}
