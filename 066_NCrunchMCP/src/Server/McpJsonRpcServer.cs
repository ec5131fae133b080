using System.IO;
using Newtonsoft.Json;

namespace NCrunch.MCP
{
	/// <summary>
	/// MCP over standard input/output: one JSON-RPC message per line each way, answered in the
	/// order they arrive. Output carries only protocol messages; everything else goes to err.
	/// </summary>
	public class McpJsonRpcServer
	{
		private readonly TextReader _in;
		private readonly TextWriter _out;
		private readonly TextWriter _err;
		private readonly IMcpSessionHost _host;
		private readonly McpJsonRpcDispatcher _dispatcher;

		public McpJsonRpcServer(TextReader input, TextWriter output, TextWriter err, IMcpSessionHost host)
		{
			_in = input;
			_out = output;
			_err = err;
			_host = host;
			_dispatcher = new McpJsonRpcDispatcher(host, err);
		}

		/// <summary>
		/// Returns when input ends or once the answer to a shutdown request has been written; either
		/// way the host stops its sessions first.
		/// </summary>
		public void Run()
		{
			string line;
			while ((line = _in.ReadLine()) != null)
			{
				if (line.Trim().Length == 0)
					continue;

				var response = _dispatcher.Dispatch(line);
				if (response != null)
				{
					_out.WriteLine(response.ToString(Formatting.None));
					_out.Flush();
				}

				if (_host.IsServerShutdownRequested)
					break;
			}

			_err.WriteLine(line == null ? "NCrunch MCP server input closed; shutting down" : "NCrunch MCP server shutting down");
			_host.Shutdown();
		}
	}
}
