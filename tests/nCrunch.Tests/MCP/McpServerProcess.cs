using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using nCrunch.Tests.ConsoleTool;
using nCrunch.Tests.GridNode;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace nCrunch.Tests.MCP
{
    /// <summary>
    /// The MCP server run as a tool client runs it (mono bin/NCrunch.MCP.exe [arguments]) in a console directory
    /// (its own Mono registry directory, sample copies); disposing kills by id every process that inherited that
    /// registry directory (the server and any engine it started).
    /// </summary>
    internal sealed class McpServerProcess : IDisposable
    {
        private readonly BlockingCollection<string> _output = new BlockingCollection<string>();
        private readonly StringBuilder _errors = new StringBuilder();
        private readonly ConsoleDirectory _directory = new ConsoleDirectory();
        private int _nextId;

        public McpServerProcess(string arguments = "", bool testMode = false)
        {
            var startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(GridNodeProcess.BinDirectory, "NCrunch.MCP.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryDirectory;
            // Inherited by the console each session starts: the engine's test mode (its evaluation licence, as in
            // the product's own tests) and the Windows-style paths in .sln files.
            if (testMode)
            {
                startInfo.EnvironmentVariables["NCrunchTestMode"] = "1";
                startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            }
            Process = Process.Start(startInfo);
            Process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data == null)
                    _output.CompleteAdding();
                else
                    _output.Add(e.Data);
            };
            Process.ErrorDataReceived += (sender, e) => { lock (_errors) _errors.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        public string Directory => _directory.Path;
        public string RegistryDirectory => _directory.RegistryDirectory;
        public Process Process { get; private set; }

        /// <summary>
        /// A copy of the sample solution; its Sample.sln path.
        /// </summary>
        public string CopySample(string name)
        {
            return Path.Combine(_directory.CopySample(name), "Sample.sln");
        }

        /// <summary>
        /// Whether every process sharing the registry directory (the server, the engines it started and their task
        /// runners and build hosts) has ended within the given time.
        /// </summary>
        public bool AllProcessesEnded(int seconds = 30)
        {
            for (var wait = Stopwatch.StartNew(); GridNodeProcess.FindProcesses("MONO_REGISTRY_PATH", RegistryDirectory).Any(); System.Threading.Thread.Sleep(200))
                if (wait.Elapsed.TotalSeconds > seconds)
                    return false;
            return true;
        }

        public string Errors
        {
            get { lock (_errors) return _errors.ToString(); }
        }

        public void Send(string line)
        {
            Process.StandardInput.WriteLine(line);
            Process.StandardInput.Flush();
        }

        /// <summary>
        /// The next line the server writes; null when its output has ended or nothing came in time.
        /// </summary>
        public string NextLine(int seconds = 60)
        {
            string line;
            return _output.TryTake(out line, TimeSpan.FromSeconds(seconds)) ? line : null;
        }

        public JObject Request(string method, JObject parameters = null, int seconds = 60)
        {
            var request = new JObject { ["jsonrpc"] = "2.0", ["id"] = ++_nextId, ["method"] = method };
            if (parameters != null)
                request["params"] = parameters;
            Send(request.ToString(Newtonsoft.Json.Formatting.None));
            var response = JObject.Parse(NextLine(seconds) ?? "null");
            Assert.Equal(_nextId, (int)response["id"]);
            return response;
        }

        /// <summary>
        /// The tools/call result: content, structuredContent and isError on failure.
        /// </summary>
        public JObject CallTool(string name, object arguments = null, int seconds = 60)
        {
            var parameters = new JObject { ["name"] = name, ["arguments"] = arguments == null ? new JObject() : JObject.FromObject(arguments) };
            return (JObject)Request("tools/call", parameters, seconds)["result"];
        }

        /// <summary>
        /// POSTs one message to the HTTP transport; the status code and the body.
        /// </summary>
        public static Tuple<HttpStatusCode, string> Post(ushort port, string body, string authorization, int seconds = 60)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/mcp");
            request.Method = "POST";
            request.Timeout = seconds * 1000;
            request.ContentType = "application/json";
            if (authorization != null)
                request.Headers["Authorization"] = authorization;
            using (var stream = request.GetRequestStream())
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                stream.Write(bytes, 0, bytes.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }

            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return Tuple.Create(response.StatusCode, reader.ReadToEnd());
        }

        public void Dispose()
        {
            _directory.Dispose();
        }
    }

    /// <summary>
    /// Runs a class's tests in the order they are written, for tests that follow one server run
    /// through its steps.
    /// </summary>
    public class DeclarationOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(t => ((IReflectionMethodInfo)t.TestMethod.Method).MethodInfo.MetadataToken);
        }
    }
}
