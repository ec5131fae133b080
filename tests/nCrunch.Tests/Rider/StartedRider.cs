using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using nCrunch.Tests.ConsoleTool;
using nCrunch.Tests.GridNode;
using Xunit;

namespace nCrunch.Tests.Rider
{
    [CollectionDefinition("Rider")]
    public class RiderCollection : ICollectionFixture<StartedRider>
    {
    }

    /// <summary>
    /// The Rider stand-in (stubs/Rider/rider) started once on a copy of the sample solution, as a user starts Rider: it
    /// starts the engine host through the backend's bootstrap. Disposing quits it and kills by id what is left of it.
    /// </summary>
    public sealed class StartedRider : IDisposable
    {
        private readonly ConsoleDirectory _directory = new ConsoleDirectory();
        private readonly List<string> _output = new List<string>();
        private readonly Lazy<Process> _mcpServer;
        private int _nextMcpId;

        public StartedRider()
        {
            Solution = Path.Combine(_directory.CopySample("Sample"), "Sample.sln");
            var script = Path.Combine(GridNodeProcess.BinDirectory, "..", "stubs", "Rider", "rider");
            Process = Process.Start(startInfo("sh", "\"" + script + "\" \"" + Solution + "\""));
            Process.OutputDataReceived += (sender, e) => { lock (_output) _output.Add(e.Data); };
            Process.ErrorDataReceived += (sender, e) => { lock (_output) _output.Add(e.Data); };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
            _mcpServer = new Lazy<Process>(startMcpServer);
        }

        public string Solution { get; private set; }
        public Process Process { get; private set; }
        public string RegistryDirectory => _directory.RegistryDirectory;

        private ProcessStartInfo startInfo(string fileName, string arguments)
        {
            var info = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["NCrunchTestMode"] = "1";
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryDirectory;
            return info;
        }

        public void Send(string line)
        {
            Process.StandardInput.WriteLine(line);
            Process.StandardInput.Flush();
        }

        /// <summary>
        /// The first line of the stand-in's output that starts with the text, waited for up to three minutes.
        /// </summary>
        public string WaitFor(string start, int seconds = 180)
        {
            for (var wait = Stopwatch.StartNew(); wait.Elapsed.TotalSeconds < seconds; Thread.Sleep(200))
                lock (_output)
                {
                    var line = _output.FirstOrDefault(l => l != null && l.StartsWith(start));
                    if (line != null)
                        return line;
                }

            lock (_output)
                throw new Exception("No line '" + start + "' from the Rider stand-in:" + Environment.NewLine + string.Join(Environment.NewLine, _output));
        }

        /// <summary>
        /// The MCP server as Rider's AI assistant starts it, bound to this Rider's IDE-hosted engine (the IPC name the
        /// engine host takes from the Rider process); started at its first call.
        /// </summary>
        private Process startMcpServer()
        {
            var info = startInfo("mono", "\"" + Path.Combine(GridNodeProcess.BinDirectory, "NCrunch.MCP.exe") + "\"");
            info.EnvironmentVariables["NCrunch.MCP.IdeHosted"] = "1";
            info.EnvironmentVariables["NCrunch.MCP.IdeHostedIpcName"] = Process.Id.ToString();
            var server = Process.Start(info);
            server.ErrorDataReceived += (sender, e) => { };
            server.BeginErrorReadLine();
            request(server, "initialize", new JObject());
            return server;
        }

        private JObject request(Process server, string method, JObject parameters)
        {
            var request = new JObject { ["jsonrpc"] = "2.0", ["id"] = ++_nextMcpId, ["method"] = method, ["params"] = parameters ?? new JObject() };
            server.StandardInput.WriteLine(request.ToString(Newtonsoft.Json.Formatting.None));
            server.StandardInput.Flush();
            return JObject.Parse(server.StandardOutput.ReadLine());
        }

        public JObject McpRequest(string method, JObject parameters = null)
        {
            lock (_mcpServer)
                return request(_mcpServer.Value, method, parameters);
        }

        /// <summary>
        /// A tool's structured result; a failed call fails the test with its text.
        /// </summary>
        public JToken CallTool(string name, object arguments = null)
        {
            var result = McpRequest("tools/call", new JObject { ["name"] = name, ["arguments"] = JObject.FromObject(arguments ?? new object()) })["result"];
            Assert.True(result["isError"] == null, (string)result["content"]?[0]?["text"]);
            return result["structuredContent"]["result"];
        }

        public void Dispose()
        {
            try
            {
                Send("quit");
                Process.WaitForExit(30000);
            }
            catch (IOException)
            {
            }
            finally
            {
                if (_mcpServer.IsValueCreated)
                    _mcpServer.Value.StandardInput.Close();
                _directory.Dispose();
            }
        }
    }
}
