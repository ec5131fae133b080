using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using nCrunch.Tests.GridNode;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace nCrunch.Tests.MCP
{
    /// <summary>
    /// The MCP server run as a tool client runs it (mono bin/NCrunch.MCP.exe [arguments]), with its
    /// own Mono registry directory; disposing kills by id every process that inherited that
    /// directory (the server and any engine it started).
    /// </summary>
    internal sealed class McpServerProcess : IDisposable
    {
        private readonly BlockingCollection<string> _output = new BlockingCollection<string>();
        private readonly StringBuilder _errors = new StringBuilder();
        private int _nextId;

        public McpServerProcess(string arguments = "", bool testMode = false)
        {
            Directory = Path.Combine(Path.GetTempPath(), "mcp-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(RegistryDirectory);
            var startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(GridNodeProcess.BinDirectory, "NCrunch.MCP.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryDirectory;
            // The engine's test mode: it runs on its evaluation licence, as in the product's own tests.
            if (testMode)
                startInfo.EnvironmentVariables["NCrunchTestMode"] = "1";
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

        public string Directory { get; private set; }
        public string RegistryDirectory => Path.Combine(Directory, "registry");
        public Process Process { get; private set; }

        public string Errors
        {
            get { lock (_errors) return _errors.ToString(); }
        }

        public static string SamplePath(params string[] parts)
        {
            return Path.GetFullPath(Path.Combine(new[] { AppDomain.CurrentDomain.BaseDirectory, "..", "Samples", "Sample" }.Concat(parts).ToArray()));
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
        public static Tuple<HttpStatusCode, string> Post(ushort port, string body, string authorization)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/mcp");
            request.Method = "POST";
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
            foreach (var id in GridNodeProcess.FindProcesses("MONO_REGISTRY_PATH", RegistryDirectory))
                try
                {
                    System.Diagnostics.Process.GetProcessById(id).Kill();
                }
                catch (ArgumentException)
                {
                }
                catch (InvalidOperationException)
                {
                }

            try
            {
                System.IO.Directory.Delete(Directory, true);
            }
            catch (IOException)
            {
            }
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
