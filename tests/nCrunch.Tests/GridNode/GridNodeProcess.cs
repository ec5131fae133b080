/*
 * GridNodeProcess starts the grid node console under mono, captures its output into a locked
 * buffer, and points MONO_REGISTRY_PATH at a directory of its own. Dispose later searches /proc
 * for that variable, so every process that carries it gets killed, whether started here or through
 * StartProcess. TestGridClient connects with Core's NetworkClient and queues each received message
 * and disconnection event routed for its address into a blocking collection, which Next reads in
 * arrival order. GridNodeProcess needs mono on the path and a readable /proc.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;
using nCrunch.Core.Grid.Connectivity;
using nCrunch.Core.Grid.Messages;

namespace nCrunch.Tests.GridNode
{
    /// <summary>
    /// The node console run as users run it (mono bin/NCrunch.GridNode.Console.exe), with its own
    /// Mono registry directory; disposing kills by id every process that inherited that directory
    /// (the node, the recycler and any console the recycler started).
    /// </summary>
    internal sealed class GridNodeProcess : IDisposable
    {
        /// <summary>
        /// Appended on the output event thread and read through Output, so both sides lock it.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();

        public GridNodeProcess(string directory, params string[] arguments)
        {
            Directory = directory;
            System.IO.Directory.CreateDirectory(RegistryDirectory);
            // Arguments are joined with single spaces and no quoting; only the executable path is
            // quoted.
            var startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(BinDirectory, "NCrunch.GridNode.Console.exe") + "\" " + string.Join(" ", arguments))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                WorkingDirectory = BinDirectory
            };
            // A Mono registry for this instance alone, which also marks every process started from
            // here so that Dispose can find them.
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryDirectory;
            Process = Process.Start(startInfo);
            // The handler is attached before BeginOutputReadLine so no line is lost; at end of
            // stream e.Data is null and AppendLine adds an empty line.
            Process.OutputDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
        }

        public string Directory { get; private set; }
        public string RegistryDirectory => Path.Combine(Directory, "registry");
        public Process Process { get; private set; }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        public static string BinDirectory
        {
            get
            {
                var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Climbs from the test's base directory until a folder holds the solution file, so
                // the tests must run somewhere below that folder.
                while (!File.Exists(Path.Combine(directory.FullName, "NCrunch.sln")))
                    directory = directory.Parent;
                return Path.Combine(directory.FullName, "bin");
            }
        }

        public static ushort FreePort()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped before
            // returning so the node can bind the port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string NewDirectory()
        {
            var directory = Path.Combine(Path.GetTempPath(), "gridnode-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(directory);
            return directory;
        }

        /// <summary>
        /// Another process sharing this node's registry directory, tagged as the given node's
        /// process when an id is given.
        /// </summary>
        public Process StartProcess(string fileName, string arguments, int? masterProcessId)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryDirectory;
            if (masterProcessId != null)
                startInfo.EnvironmentVariables["NCrunch.MasterProcessId"] = masterProcessId.ToString();
            return Process.Start(startInfo);
        }

        /// <summary>
        /// Polls every 100 ms for seconds*10 rounds, so the default 60 gives up to 600 checks, then
        /// returns whether the text has arrived.
        /// </summary>
        public bool WaitFor(string text, int seconds = 60)
        {
            for (var i = 0; i < seconds * 10 && !Output.Contains(text); i++)
                Thread.Sleep(100);
            return Output.Contains(text);
        }

        /// <summary>
        /// Processes whose environment carries the given variable value (read from /proc).
        /// </summary>
        public static int[] FindProcesses(string variable, string value)
        {
            var ids = new List<int>();
            // Numeric /proc entries are process ids, and environ holds NUL-separated NAME=value
            // pairs, so the exact pair is matched rather than a prefix. Entries that vanish during
            // the scan or cannot be read are skipped by the catches.
            foreach (var directory in System.IO.Directory.GetDirectories("/proc"))
            {
                int id;
                if (!int.TryParse(Path.GetFileName(directory), out id))
                    continue;
                try
                {
                    if (File.ReadAllText(Path.Combine(directory, "environ")).Split('\0').Contains(variable + "=" + value))
                        ids.Add(id);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            return ids.ToArray();
        }

        public void Dispose()
        {
            // Kills by id, so the recycler and any consoles it started die too; a process already
            // gone throws ArgumentException or InvalidOperationException, which is ignored.
            foreach (var id in FindProcesses("MONO_REGISTRY_PATH", RegistryDirectory))
                try
                {
                    Process.GetProcessById(id).Kill();
                }
                catch (ArgumentException)
                {
                }
                catch (InvalidOperationException)
                {
                }
        }
    }

    /// <summary>
    /// A grid client made of Core's grid classes only, connected as the console tool's grid client
    /// would connect; collects what the node sends.
    /// </summary>
    internal sealed class TestGridClient : IDisposable
    {
        private readonly NetworkClient _client = new NetworkClient();
        private readonly BlockingCollection<RoutedEvent> _events = new BlockingCollection<RoutedEvent>();
        private readonly GridAddress _address;

        public TestGridClient(ushort port, string accessKey)
        {
            _address = new GridAddress("127.0.0.1", port);
            // Both subscriptions, filtered to this address, are made before Connect so that
            // nothing sent during connection is missed.
            EventRouter.SubscribeTo<NetworkClientMessageReceivedEvent>(_events.Add, EventSubscriptionThread.Current, _address);
            EventRouter.SubscribeTo<NetworkClientDisconnectedEvent>(_events.Add, EventSubscriptionThread.Current, _address);
            // The key and the unencrypted security setting are applied before Connect.
            _client.SetAccessKey(accessKey);
            _client.SetSecurity(false, null);
            _client.Connect(_address, GridMessage.GridMessageSerializationContract.Clone());
        }

        /// <summary>
        /// The next message of the given type (others are passed over); null on disconnection or
        /// when none comes in time.
        /// </summary>
        public T Next<T>(int seconds = 30) where T : NodeMessage
        {
            RoutedEvent e;
            // Each wait restarts after a skipped message, so the total can exceed the given
            // seconds; returns null once the queue stays empty that long.
            while (_events.TryTake(out e, TimeSpan.FromSeconds(seconds)))
            {
                if (e is NetworkClientDisconnectedEvent)
                {
                    Disconnection = (NetworkClientDisconnectedEvent)e;
                    return null;
                }

                // Any event other than a disconnection is taken as a received message; messages of
                // other types are dropped, not kept for later calls.
                var message = ((NetworkClientMessageReceivedEvent)e).Message as T;
                if (message != null)
                    return message;
            }

            return null;
        }

        /// <summary>
        /// Set only when Next meets a disconnection; null until then.
        /// </summary>
        public NetworkClientDisconnectedEvent Disconnection { get; private set; }

        public void Send(ClientMessage message)
        {
            _client.SendMessage(message);
        }

        public void Dispose()
        {
            // Unsubscribes with the same handler and address before disposing the client.
            EventRouter.UnsubscribeFrom<NetworkClientMessageReceivedEvent>(_events.Add, _address);
            EventRouter.UnsubscribeFrom<NetworkClientDisconnectedEvent>(_events.Add, _address);
            _client.Dispose();
        }
    }
}
