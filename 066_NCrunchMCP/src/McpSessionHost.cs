/*
 * Runs an MCP tool host that either launches and tracks its own NCrunch.exe engine processes, one
 * per solution or project path, or attaches to a single engine already hosted by an IDE process.
 * Tool calls are split into host tools, reflected from this class's McpTool methods, and engine
 * tools, which are forwarded as JSON over a FastIpc connection to an McpIpcEndpoint. In standalone
 * mode every engine tool gains a required sessionId argument that selects an entry in the session
 * table. In IDE-hosted mode the sessionId argument is removed and every call goes to one cached
 * connection. _syncRoot guards the session table and the shutdown flag. Per-session locks
 * serialise IPC calls, and process shutdown waits run outside the global lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using nCrunch.Client.MCP;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.TaskRunner.Ipc;
using nCrunch.TaskRunner.Ipc.Fast;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace NCrunch.MCP
{
    public class McpSessionHost : IMcpSessionHost
    {
        /// <summary>
        /// Expected file name of the engine console, looked up only in this application's base
        /// directory.
        /// </summary>
        private const string ConsoleExecutableName = "NCrunch.exe";
        /// <summary>
        /// Value passed to /VS when the start request leaves VisualStudioVersion empty.
        /// </summary>
        private const string DefaultVisualStudioVersion = "dotnet";
        /// <summary>
        /// Argument name injected into standalone tool schemas and stripped before forwarding;
        /// every comparison against it is case-insensitive.
        /// </summary>
        private const string SessionIdArgumentName = "sessionId";
        /// <summary>
        /// Time budget for a newly started console to open its control endpoint, covering both the
        /// connect attempts and the retry sleeps.
        /// </summary>
        private const int ConsoleStartSessionTimeoutInMilliseconds = 60000;
        /// <summary>
        /// Default wait for the engine to exit on its own after an IPC shutdown request, before the
        /// process is killed.
        /// </summary>
        private const int DefaultConsoleShutdownTimeoutInMilliseconds = 15000;
        /// <summary>
        /// Default wait after the kill before shutdownSession gives up and throws.
        /// </summary>
        private const int DefaultConsoleKillTimeoutInMilliseconds = 15000;
        /// <summary>
        /// Default wait for the background IPC shutdown thread after the process has exited;
        /// running past it is only logged.
        /// </summary>
        private const int DefaultIpcShutdownJoinTimeoutInMilliseconds = 1000;
        /// <summary>
        /// Connect budget for attaching to an IDE-hosted endpoint, which is much shorter than the
        /// console start budget.
        /// </summary>
        internal const int IdeHostedSessionConnectTimeoutInMilliseconds = 6000;

        /// <summary>
        /// IPC name of the IDE-hosted endpoint. When it is non-empty the host runs in IDE-hosted
        /// mode, where host tools are hidden and the session table holds only the entry under this
        /// key.
        /// </summary>
        private readonly string _ideHostedSessionId;
        private readonly int _consoleShutdownTimeoutInMilliseconds;
        private readonly int _consoleKillTimeoutInMilliseconds;
        private readonly int _ipcShutdownJoinTimeoutInMilliseconds;
        /// <summary>
        /// Guards _sessions and _serverShutdownRequested. It is never held while waiting for an
        /// engine process to exit.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly McpToolReflector _toolReflector = new McpToolReflector();
        /// <summary>
        /// Local instance that is only asked for its tool definitions. It classifies tool names and
        /// supplies the schemas, while actual calls go to each session's remote ControlSurface.
        /// </summary>
        private readonly McpControlSurface _offlineControlSurface = new McpControlSurface();
        /// <summary>
        /// Sessions keyed by the engine-issued ID, or by _ideHostedSessionId in IDE-hosted mode.
        /// Lookups ignore case, so "ABC" and "abc" resolve to the same session.
        /// </summary>
        private readonly Dictionary<string, ActiveSession> _sessions = new Dictionary<string, ActiveSession>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set once by ShutdownServer or Shutdown and never cleared. From then on StartSession
        /// refuses to launch new engines.
        /// </summary>
        private bool _serverShutdownRequested;

        public McpSessionHost(string[] args)
            : this(args, false)
        {
        }

        /// <summary>
        /// When useParentProcessForIdeHostedSession is true and the environment gives no IPC name,
        /// the host tries to find an ancestor IDE process and uses its ID as the endpoint name.
        /// </summary>
        public McpSessionHost(string[] args, bool useParentProcessForIdeHostedSession)
            : this(
                args,
                useParentProcessForIdeHostedSession,
                DefaultConsoleShutdownTimeoutInMilliseconds,
                DefaultConsoleKillTimeoutInMilliseconds,
                DefaultIpcShutdownJoinTimeoutInMilliseconds)
        {
        }

        /// <summary>
        /// Internal overload that lets the three shutdown waits be shortened; the public
        /// constructors pass the default constants.
        /// </summary>
        internal McpSessionHost(
            string[] args,
            bool useParentProcessForIdeHostedSession,
            int consoleShutdownTimeoutInMilliseconds,
            int consoleKillTimeoutInMilliseconds,
            int ipcShutdownJoinTimeoutInMilliseconds)
        {
            _consoleShutdownTimeoutInMilliseconds = consoleShutdownTimeoutInMilliseconds;
            _consoleKillTimeoutInMilliseconds = consoleKillTimeoutInMilliseconds;
            _ipcShutdownJoinTimeoutInMilliseconds = ipcShutdownJoinTimeoutInMilliseconds;
            // A non-empty value here switches the host into IDE-hosted mode, and the ancestor
            // lookup below is skipped.
            _ideHostedSessionId = McpIdeHostedEnvironment.GetIpcNameForCurrentProcess();

            if (_ideHostedSessionId.IsEmptyOrNull() && useParentProcessForIdeHostedSession)
            {
                // Finds the ID of the nearest ancestor process with the given executable name.
                // Failure comes back through the out parameter rather than as a thrown exception.
                var parentProcessId = new McpProcessLocator().GetAncestorProcessIdForCurrentProcess(
                    "Rider64.exe", out var parentLookupException);

                // A failed lookup is only reported on stderr, and the host stays in standalone
                // mode.
                if (parentLookupException != null)
                    Console.Error.WriteLine("Failed to identify the Rider ancestor process for NCrunch MCP: " + parentLookupException);

                // A non-positive ID means no matching ancestor was found, so _ideHostedSessionId
                // stays empty.
                if (parentProcessId > 0)
                    _ideHostedSessionId = parentProcessId.ToString();
            }
        }

        /// <summary>
        /// Builds the advertised tool list. In standalone mode it holds the host tools followed by
        /// engine tools with sessionId added. In IDE-hosted mode it holds the engine tools with
        /// unchanged schemas.
        /// </summary>
        public nCrunch.Client.MCP.McpToolDefinition[] GetToolDefinitions()
        {
            lock (_syncRoot)
            {
                var toolDefinitions = new List<nCrunch.Client.MCP.McpToolDefinition>();

                if (!IsIdeHosted)
                    toolDefinitions.AddRange(getHostToolDefinitions());

                foreach (var toolDefinition in _offlineControlSurface.GetToolDefinitions())
                    toolDefinitions.Add(IsIdeHosted ? toolDefinition : addSessionIdToToolDefinition(toolDefinition));

                return toolDefinitions.ToArray();
            }
        }

        public bool IsIdeHosted => !_ideHostedSessionId.IsEmptyOrNull();

        /// <summary>
        /// Read under _syncRoot so it sees a value set by ShutdownServer on another thread.
        /// </summary>
        public bool IsServerShutdownRequested
        {
            get
            {
                lock (_syncRoot)
                    return _serverShutdownRequested;
            }
        }

        /// <summary>
        /// Classifies the tool name under _syncRoot and resolves the target session there, then
        /// performs the actual call with the global lock released.
        /// </summary>
        public nCrunch.Client.MCP.McpToolCallResult CallTool(string name, JObject arguments)
        {
            ActiveSession targetSession = null;
            JObject routedArguments = null;
            var handledByHost = false;

            // Host tool names are checked first, so a host tool shadows an engine tool of the same
            // name. In IDE-hosted mode there are no host tools, so StartSession and the other host
            // tools count as unknown.
            lock (_syncRoot)
            {
                if (isHostTool(name))
                {
                    handledByHost = true;
                }
                else if (isControlSurfaceTool(name))
                {
                    // Validates the session, prunes it if its engine has exited, and produces a
                    // deep copy of the arguments without sessionId.
                    targetSession = getSessionForToolCall(name, arguments, out routedArguments);
                }
                else
                {
                    throw new InvalidOperationException("Unknown MCP tool: " + name);
                }
            }

            // Host tools run outside _syncRoot because they take the lock themselves. StopSession
            // and ShutdownServer also wait for processes with the lock released, which this call
            // must not defeat by holding it.
            if (handledByHost)
                return _toolReflector.CallTool(this, name, arguments);

            try
            {
                // Calls to one session are serialised on its own lock, while calls to different
                // sessions can run at the same time. shutdownSession takes the same lock before
                // sending Shutdown, so it waits for an in-flight call to finish.
                lock (targetSession.ToolCallSyncRoot)
                {
                    var resultJson = targetSession.ControlSurface.CallToolJson(
                        name,
                        serializeArguments(routedArguments));

                    // The endpoint returns the result as JSON text, which is turned back into the
                    // typed result here.
                    return JsonConvert.DeserializeObject<nCrunch.Client.MCP.McpToolCallResult>(resultJson);
                }
            }
            catch (IpcConnectionClosedException ex)
            {
                // A closed pipe means the session can no longer be used. It is removed from the
                // table only if the table still holds this instance, and its resources are
                // released before the failure is reported.
                removeDisconnectedSession(targetSession);
                throw new InvalidOperationException(
                    "NCrunch engine session '" + targetSession.SessionId + "' is no longer active because its IPC connection was closed",
                    ex);
            }
        }

        [McpTool("Starts an NCrunch engine session for a solution or project path. Only one session can be active for the same solution or project path; reuse or stop the existing session before starting another. NCrunch loads and builds the workspace/project graph before tests can be discovered; this may include referenced projects and tests outside the supplied solution file.")]
        [return: McpToolResult("Details of the started NCrunch engine session. The session may still be loading, building, or discovering tests after this call returns; use WaitForEngineWorkCompleted, SetTestSelection and GetTestDetails before calling RunTests for a specific test.")]
        public McpSessionStartResult StartSession(
            [McpToolParameter("NCrunch engine session startup parameters. This starts the NCrunch engine; it does not isolate or immediately discover a single test.")]
            McpStartSessionRequest request)
        {
            // The whole start sequence, including the connect wait of up to 60 seconds, runs under
            // _syncRoot, so other tool calls and starts block until it finishes.
            lock (_syncRoot)
            {
                if (_serverShutdownRequested)
                    throw new InvalidOperationException("Cannot start an NCrunch engine session because the MCP server is shutting down");

                var targetPath = request.Path;
                if (targetPath.IsEmptyOrNull())
                    throw new InvalidOperationException("StartSession requires a path");

                // Relative paths are resolved against the current directory. The existence check
                // rejects a missing path before any process is launched.
                var targetFilePath = FilePath.FromAbsoluteOrRelativePath(targetPath, null);
                if (!targetFilePath.Exists())
                    throw new InvalidOperationException("Specified solution or project path does not exist: " + targetFilePath);

                // Exited engines are pruned first, so a crashed session for the same path does not
                // block a new start.
                removeExitedSessions();

                // At most one session per solution or project path is allowed, compared with
                // FilePath equality.
                var existingSession = _sessions.Values.FirstOrDefault(s => s.SolutionFilePath == targetFilePath);
                if (existingSession != null)
                    throw new InvalidOperationException(
                        "An NCrunch engine session already exists for solution or project path '" + existingSession.SolutionFilePath + "': " + existingSession.SessionId + ". Reuse this session or stop it before starting another.");

                // Each engine gets a fresh pipe name made of the prefix and 32 hex digits with no
                // hyphens. This keeps concurrent consoles from colliding.
                var ipcName = "NCrunch.MCP." + Guid.NewGuid().ToString("N");
                Process consoleProcess = null;
                IPipeClient ipcClient = null;
                McpIpcEndpoint controlSurface = null;
                ActiveSession session = null;
                McpProcessJob processJob = null;
                int engineProcessId = 0;
                
                try
                {
                    consoleProcess = startConsoleProcess(request, targetFilePath, ipcName, out processJob);
                    // For a console-started engine, the reported engine process ID is the
                    // console's own process ID.
                    controlSurface = ConnectToControlSurface(consoleProcess,ipcName, ConsoleStartSessionTimeoutInMilliseconds, out ipcClient, out engineProcessId);
                    // The engine chooses the session ID. It is checked for emptiness and for
                    // collisions with existing keys before it is registered.
                    var sessionId = controlSurface.StartSession(targetFilePath);

                    if (sessionId.IsEmptyOrNull())
                        throw new InvalidOperationException("NCrunch engine session did not return a session ID");

                    if (_sessions.ContainsKey(sessionId))
                        throw new InvalidOperationException("An NCrunch engine session already exists with ID: " + sessionId);

                    session = new ActiveSession(sessionId, targetFilePath, consoleProcess, ipcClient, controlSurface, engineProcessId, processJob);
                    _sessions.Add(sessionId, session);
                    // Registers an exit callback so that an engine that dies later is removed from
                    // the table without a tool call.
                    watchEngineExit(session);
                    return new McpSessionStartResult(sessionId, true, consoleProcess.Id);
                }
                catch
                {
                    if (session != null)
                        _sessions.Remove(session.SessionId);

                    // On any failure, a temporary session wraps whatever was created (process,
                    // job, IPC client, endpoint) so shutdownSession can tear it down, and then the
                    // original exception is rethrown.
                    shutdownSession(session ?? new ActiveSession(null, targetFilePath, consoleProcess, ipcClient, controlSurface, engineProcessId, processJob));

                    throw;
                }
            }
        }

        [McpTool("Returns active NCrunch engine sessions managed by this MCP host.")]
        [return: McpToolResult("Active NCrunch engine sessions.")]
        public McpActiveSession[] GetActiveSessions()
        {
            lock (_syncRoot)
            {
                // Prunes exited engines so the list reflects only sessions whose processes are
                // still running.
                removeExitedSessions();
                return _sessions.Values
                    .Select(s => new McpActiveSession(s.SessionId, s.SolutionFilePath.AbsolutePath, s.EngineProcessId))
                    .ToArray();
            }
        }

        [McpTool("Stops an active NCrunch engine session and terminates its engine process.")]
        [return: McpToolResult("Details of the stopped NCrunch engine session.")]
        public McpStopSessionResult StopSession(
            [McpToolParameter("NCrunch engine session ID returned by StartSession or GetActiveSessions.", IsRequired = true)]
            string sessionId)
        {
            ActiveSession session;

            // The stopping flag is set under the lock. From then on, tool calls for this session
            // are rejected and a second StopSession fails instead of starting a parallel shutdown.
            lock (_syncRoot)
            {
                session = getActiveSession(sessionId);

                if (!session.TryBeginStopping())
                    throw new InvalidOperationException("NCrunch engine session '" + sessionId + "' is already stopping");
            }

            try
            {
                // Runs outside _syncRoot because it can block for the shutdown wait plus the kill
                // wait, which is 30 seconds with the defaults.
                shutdownSession(session);
            }
            catch
            {
                // On failure the session becomes usable again. shutdownSession stops the exit
                // watcher at its start, so the watcher is re-armed here, and any error from
                // re-arming is dropped so the original exception is the one that propagates.
                session.CancelStopping();
                try
                {
                    watchEngineExit(session);
                }
                catch (Exception)
                {
                }
                throw;
            }

            lock (_syncRoot)
            {
                // The entry is removed only if the table still maps the ID to this instance, since
                // onEngineExited may already have removed it during the shutdown.
                if (_sessions.TryGetValue(session.SessionId, out var existing) && ReferenceEquals(existing, session))
                    _sessions.Remove(session.SessionId);
            }

            return new McpStopSessionResult(session.SessionId, true, session.EngineProcessId);
        }

        [McpTool("Requests graceful shutdown of the NCrunch MCP server and stops all active engine sessions. The server exits after this tool response has been sent to the MCP client.")]
        [return: McpToolResult("Details of the MCP server shutdown request.")]
        public McpServerShutdownResult ShutdownServer()
        {
            ActiveSession[] sessions;

            // The flag is set and the table emptied in one locked step, so no new session can be
            // registered and then missed by the loop below.
            lock (_syncRoot)
            {
                _serverShutdownRequested = true;
                sessions = _sessions.Values.ToArray();
                _sessions.Clear();
            }

            // Each snapshotted session is shut down in turn, outside the lock.
            foreach (var session in sessions)
                shutdownSession(session);

            return new McpServerShutdownResult(
                true,
                sessions.Length,
                sessions.Select(s => s.EngineProcessId).ToArray());
        }

        /// <summary>
        /// A null argument object is sent as "{}" and always in compact form.
        /// </summary>
        private static string serializeArguments(JObject arguments) => (arguments ?? new JObject()).ToString(Formatting.None);

        /// <summary>
        /// Repeatedly creates a FastIpc client and tries to connect until one attempt yields an
        /// endpoint or the time budget runs out. consoleProcess is null for IDE-hosted endpoints;
        /// in that case there is no exit check and the engine process ID is asked from the
        /// endpoint.
        /// </summary>
        internal static McpIpcEndpoint ConnectToControlSurface(
            Process consoleProcess,
            string ipcName,
            int timeoutInMilliseconds,
            out IPipeClient ipcClient,
            out int engineProcessId)
        {
            var stopwatch = Stopwatch.StartNew();
            Exception lastException = null;
            ipcClient = null;
            engineProcessId = 0;
            // Checked before the loop so a console that died straight away fails with its exit
            // code instead of waiting out the timeout.
            throwIfConsoleProcessExited(consoleProcess);

            // The wait handle lets both the connect and the retry sleep end early when the console
            // exits. Without a process, plain sleeps are used.
            using (var processExitWaitHandle = consoleProcess == null ? null : new nCrunch.Common.ProcessWaitHandle(consoleProcess.Id))
            {
                while (stopwatch.ElapsedMilliseconds < timeoutInMilliseconds)
                {
                    throwIfConsoleProcessExited(consoleProcess);
                    // Each attempt uses a new client, because a failed attempt disposes the client
                    // it used.
                    var client = new FastIpcClient(McpIpcServer.CreateSerializationContract(), true, ipcName);
                    try
                    {
                        // Each connect may use the whole remaining budget, with a minimum of 1 ms.
                        // For example, a budget of 6000 ms with 5950 ms elapsed gives a 50 ms
                        // connect timeout.
                        var connectTimeout = Math.Max(1, timeoutInMilliseconds - (int)stopwatch.ElapsedMilliseconds);
                        client.Connect(connectTimeout, processExitWaitHandle);
                        throwIfConsoleProcessExited(consoleProcess);
                        // The remote instance is identified by the location of the assembly that
                        // defines McpIpcEndpoint.
                        var targetPath = FilePath.FromAbsoluteOrRelativePath(typeof(McpIpcEndpoint).Assembly.Location, null);
                        var instance = client.CreateRemoteInstance<McpIpcEndpoint>(targetPath, null);
                        var resolvedEngineProcessId = consoleProcess == null
                            ? instance.GetEngineProcessId()
                            : consoleProcess.Id;

                        // A non-positive process ID counts as a failed attempt. It is caught below
                        // and retried like a connect error.
                        if (resolvedEngineProcessId <= 0)
                            throw new InvalidOperationException("NCrunch engine control endpoint did not return a valid engine process ID");

                        ipcClient = client;
                        engineProcessId = resolvedEngineProcessId;
                        return instance;
                    }
                    catch (Exception ex)
                    {
                        // The last error is kept as the inner exception of the final timeout. An
                        // exited console always takes priority and ends the loop with its own
                        // error.
                        lastException = ex;
                        client.Dispose();
                        throwIfConsoleProcessExited(consoleProcess);
                        var remaining = timeoutInMilliseconds - (int)stopwatch.ElapsedMilliseconds;
                        if (remaining > 0)
                        {
                            // Retries are paced at most every 100 ms, and the pause never runs
                            // past the remaining budget.
                            var sleep = Math.Min(100, remaining);

                            if (processExitWaitHandle == null)
                            {
                                System.Threading.Thread.Sleep(sleep);
                            }
                            else
                            {
                                processExitWaitHandle.WaitOne(sleep);
                            }
                        }
                    }
                }
            }

            // The loop can end just as the console dies, so the exit check runs once more before
            // the timeout is reported.
            throwIfConsoleProcessExited(consoleProcess);
            throw new System.TimeoutException(
                "Timed out after " + timeoutInMilliseconds + "ms waiting for NCrunch engine control endpoint " + ipcName,
                lastException);
        }

        private static void throwIfConsoleProcessExited(Process consoleProcess)
        {
            // A null process (IDE-hosted endpoint) is never treated as exited.
            if (consoleProcess == null || !consoleProcess.HasExited)
                return;

            throw new InvalidOperationException(
                "NCrunch engine process exited before opening its control endpoint with code " + consoleProcess.ExitCode);
        }

        /// <summary>
        /// Virtual so a subclass can change how the console is launched. Output is redirected
        /// because startConsoleProcess forwards it line by line to stderr.
        /// </summary>
        protected virtual ProcessStartInfo CreateConsoleProcessStartInfo(
            McpStartSessionRequest request,
            FilePath targetPath,
            string ipcName)
        {
            var consolePath = locateConsoleExecutable();
            var startInfo = new ProcessStartInfo
            {
                FileName = consolePath.AbsolutePath,
                Arguments = buildConsoleArguments(request, targetPath, ipcName),
                WorkingDirectory = consolePath.Directory.AbsolutePath,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            return startInfo;
        }

        /// <summary>
        /// Starts the console, attaches it to a new McpProcessJob and begins the asynchronous
        /// output reads. The caller receives ownership of both the process and the job.
        /// </summary>
        private Process startConsoleProcess(McpStartSessionRequest request, FilePath targetPath, string ipcName, out McpProcessJob processJob)
        {
            var startInfo = CreateConsoleProcessStartInfo(request, targetPath, ipcName);
            var process = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };

            // Both streams are sent to writeChildOutput, which writes to this process's stderr
            // with a prefix. This keeps engine output off this process's standard output.
            process.OutputDataReceived += (_, e) => writeChildOutput(e.Data);
            process.ErrorDataReceived += (_, e) => writeChildOutput(e.Data);

            processJob = null;

            try
            {
                process.Start();
                processJob = new McpProcessJob();
                processJob.AddProcess(process);
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                return process;
            }
            catch
            {
                // If Process.Start, AddProcess, or the subsequent Begin*ReadLine threw after
                // start succeeded, the child would otherwise leak. Kill it before rethrowing
                // so the caller doesn't have to remember to clean up a half-initialised process.

                if (processJob != null)
                    processJob.Dispose();

                // Kill throws InvalidOperationException when the process has already gone, which
                // is ignored here.
                try
                {
                    if (!process.HasExited)
                        process.Kill();
                }
                catch (InvalidOperationException)
                {
                }

                process.Dispose();
                throw;
            }
        }

        /// <summary>
        /// A null line marks the end of a redirected stream and is skipped.
        /// </summary>
        private static void writeChildOutput(string line)
        {
            if (line != null)
                Console.Error.WriteLine("[NCrunch.Engine] " + line);
        }

        /// <summary>
        /// In IDE-hosted mode there are no host tools. Otherwise the definitions are reflected from
        /// this instance's runtime type, so McpTool methods added in a subclass are included.
        /// </summary>
        private nCrunch.Client.MCP.McpToolDefinition[] getHostToolDefinitions()
        {
            return IsIdeHosted ? new nCrunch.Client.MCP.McpToolDefinition[0] : _toolReflector.GetToolDefinitions(this.GetType());
        }

        private nCrunch.Client.MCP.McpToolDefinition[] getControlSurfaceToolDefinitions()
        {
            return _offlineControlSurface.GetToolDefinitions();
        }

        /// <summary>
        /// Both checks rebuild the definition list on each call and compare names with exact,
        /// case-sensitive equality.
        /// </summary>
        private bool isHostTool(string name) => getHostToolDefinitions().Any(t => t.Name == name);
        private bool isControlSurfaceTool(string name) => getControlSurfaceToolDefinitions().Any(t => t.Name == name);

        /// <summary>
        /// Returns a deep copy of the definition with sessionId added as the first schema property
        /// and the first required argument, leaving the shared offline definition unchanged.
        /// </summary>
        private nCrunch.Client.MCP.McpToolDefinition addSessionIdToToolDefinition(nCrunch.Client.MCP.McpToolDefinition toolDefinition)
        {
            var inputSchema = (JObject)toolDefinition.InputSchema.DeepClone();
            var properties = inputSchema["properties"] as JObject ?? new JObject();

            // JObject keeps insertion order, so writing sessionId first puts it at the head of the
            // schema. An original property with exactly the same name would overwrite it in the
            // loop below.
            var newProperties = new JObject();
            newProperties[SessionIdArgumentName] = createSessionIdSchema();

            foreach (var property in properties.Properties())
                newProperties[property.Name] = property.Value.DeepClone();

            inputSchema["properties"] = newProperties;
            // For example, an original required list of ["testNames","SessionId"] becomes
            // ["sessionId","testNames"].
            inputSchema["required"] = createRequiredSessionArguments(inputSchema["required"] as JArray);

            return new nCrunch.Client.MCP.McpToolDefinition(
                toolDefinition.Name,
                toolDefinition.Description,
                inputSchema,
                toolDefinition.OutputSchema == null ? null : (JObject)toolDefinition.OutputSchema.DeepClone())
            {
                Annotations = toolDefinition.Annotations == null ? null : (JObject)toolDefinition.Annotations.DeepClone()
            };
        }

        private static JObject createSessionIdSchema()
        {
            return new JObject
            {
                ["type"] = "string",
                ["description"] = "NCrunch engine session ID returned by StartSession or GetActiveSessions."
            };
        }

        /// <summary>
        /// Always starts with sessionId and drops any original entry equal to it ignoring case, so
        /// the name appears only once.
        /// </summary>
        private static JArray createRequiredSessionArguments(JArray originalRequiredArguments)
        {
            var requiredArguments = new JArray();
            requiredArguments.Add(SessionIdArgumentName);

            if (originalRequiredArguments != null)
            {
                foreach (var requiredArgument in originalRequiredArguments)
                {
                    if (!String.Equals(
                        (string)requiredArgument,
                        SessionIdArgumentName,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        requiredArguments.Add(requiredArgument.DeepClone());
                    }
                }
            }

            return requiredArguments;
        }

        /// <summary>
        /// Called with _syncRoot held. Resolves the session for an engine tool and returns, through
        /// routedArguments, a copy of the arguments with every sessionId property removed.
        /// </summary>
        private ActiveSession getSessionForToolCall(string toolName, JObject arguments, out JObject routedArguments)
        {
            if (arguments == null)
                arguments = new JObject();

            // In IDE-hosted mode any sessionId the caller sends is ignored, and every call goes to
            // the single attached endpoint.
            if (IsIdeHosted)
            {
                routedArguments = cloneArgumentsWithoutSessionId(arguments);
                return getIdeHostedSession();
            }

            // The sessionId property is found ignoring case. A missing property, a JSON null and
            // an empty string all count as "not supplied".
            if (!tryGetProperty(arguments, SessionIdArgumentName, out var sessionIdToken) ||
                sessionIdToken == null ||
                sessionIdToken.Type == JTokenType.Null)
            {
                throw new InvalidOperationException("Tool " + toolName + " requires argument: " + SessionIdArgumentName);
            }

            var sessionId = sessionIdToken.Value<string>();
            if (sessionId.IsEmptyOrNull())
                throw new InvalidOperationException("Tool " + toolName + " requires argument: " + SessionIdArgumentName);

            var session = getActiveSession(sessionId);
            // Rejects calls to a session that StopSession is tearing down.
            if (session.IsStopping)
                throw new InvalidOperationException("NCrunch engine session '" + sessionId + "' is stopping");

            // A dead engine found here is pruned on the spot, so the caller gets a clear error
            // instead of an IPC failure.
            if (session.HasEngineExited)
            {
                _sessions.Remove(session.SessionId);
                disposeSession(session);
                throw new InvalidOperationException("NCrunch engine session '" + sessionId + "' is no longer active because its engine process exited");
            }

            routedArguments = cloneArgumentsWithoutSessionId(arguments);
            return session;
        }

        /// <summary>
        /// Reuses the cached IDE-hosted connection while its engine is alive. Otherwise it discards
        /// the cached entry and reconnects with the 6000 ms budget.
        /// </summary>
        private ActiveSession getIdeHostedSession()
        {
            ActiveSession cachedSession;
            if (_sessions.TryGetValue(_ideHostedSessionId, out cachedSession))
            {
                if (!cachedSession.HasEngineExited)
                    return cachedSession;

                _sessions.Remove(cachedSession.SessionId);
                disposeSession(cachedSession);
            }

            IPipeClient ipcClient = null;
            int engineProcessId = 0;
            try
            {
                // A null process means the endpoint is asked for its engine process ID and no
                // console-exit checks are made.
                var controlSurface = ConnectToControlSurface(
                    null,
                    _ideHostedSessionId,
                    IdeHostedSessionConnectTimeoutInMilliseconds,
                    out ipcClient,
                    out engineProcessId);

                // The session has no process and no job, and records the current directory as its
                // path. shutdownSession therefore only drops the connection and leaves the IDE's
                // engine running.
                cachedSession = new ActiveSession(_ideHostedSessionId, FilePath.FromAbsoluteOrRelativePath(Environment.CurrentDirectory, null), null, ipcClient, controlSurface, engineProcessId, null);
                _sessions.Add(_ideHostedSessionId, cachedSession);
                watchEngineExit(cachedSession);
                return cachedSession;
            }
            catch
            {
                if (cachedSession != null)
                    _sessions.Remove(cachedSession.SessionId);

                // Releases whatever the failed attach produced. disposeSession never stops an
                // engine, so the IDE's engine is left untouched.
                disposeSession(cachedSession ?? new ActiveSession(_ideHostedSessionId, FilePath.FromAbsoluteOrRelativePath(Environment.CurrentDirectory, null), null, ipcClient, null, engineProcessId, null));
                throw;
            }
        }

        /// <summary>
        /// Deep-copies every argument except those named sessionId in any case, so the forwarded
        /// JSON does not share tokens with the caller's object.
        /// </summary>
        private static JObject cloneArgumentsWithoutSessionId(JObject arguments)
        {
            var routedArguments = new JObject();

            foreach (var property in arguments.Properties())
            {
                if (!isSessionIdProperty(property.Name))
                    routedArguments[property.Name] = property.Value.DeepClone();
            }

            return routedArguments;
        }

        /// <summary>
        /// Walks the properties by hand because the JObject indexer matches names case-sensitively.
        /// The first match ignoring case wins.
        /// </summary>
        private static bool tryGetProperty(JObject value, string propertyName, out JToken propertyValue)
        {
            foreach (var property in value.Properties())
            {
                if (String.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    propertyValue = property.Value;
                    return true;
                }
            }

            propertyValue = null;
            return false;
        }

        private static bool isSessionIdProperty(string propertyName) => String.Equals(propertyName, SessionIdArgumentName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Throws for an empty ID or an unknown ID. The lookup ignores case because of the
        /// dictionary's comparer.
        /// </summary>
        private ActiveSession getActiveSession(string sessionId)
        {
            if (sessionId.IsEmptyOrNull())
                throw new InvalidOperationException("StopSession requires a sessionId");

            ActiveSession session;
            if (!_sessions.TryGetValue(sessionId, out session))
                throw new InvalidOperationException("No active NCrunch engine session exists with ID: " + sessionId);

            return session;
        }

        private void removeExitedSessions()
        {
            // Iterates over a copy because entries are removed from the dictionary during the
            // loop.
            foreach (var session in _sessions.Values.ToArray())
            {
                if (session.HasEngineExited)
                {
                    _sessions.Remove(session.SessionId);
                    disposeSession(session);
                }
            }
        }

        /// <summary>
        /// The callback closes over this host, so an engine exit can update _sessions without any
        /// tool call.
        /// </summary>
        private void watchEngineExit(ActiveSession session)
        {
            session.WatchEngineExit(exitedSession => onEngineExited(exitedSession));
        }

        /// <summary>
        /// Exit callback from the session's watcher. The IPC connection is closed first, and the
        /// table entry is removed only if it still maps to this instance. An IDE-hosted ID can be
        /// reused by a later reconnect, so a stale callback must not remove the new session.
        /// </summary>
        private void onEngineExited(ActiveSession session)
        {
            try
            {
                session.DisposeIpcConnection();
                lock (_syncRoot)
                {
                    if (_sessions.TryGetValue(session.SessionId, out var existing) && ReferenceEquals(existing, session))
                        _sessions.Remove(session.SessionId);
                }

                disposeSession(session);
            }
            catch (Exception ex)
            {
                // Failures are only logged, because an exception here would escape the watcher
                // callback.
                Console.Error.WriteLine("Failed to close NCrunch engine IPC after process exit: " + ex.Message);
            }
        }

        /// <summary>
        /// Same instance-checked removal as onEngineExited, with disposal done outside the lock.
        /// </summary>
        private void removeDisconnectedSession(ActiveSession session)
        {
            lock (_syncRoot)
            {
                if (_sessions.TryGetValue(session.SessionId, out var existing) && ReferenceEquals(existing, session))
                    _sessions.Remove(session.SessionId);
            }

            disposeSession(session);
        }

        /// <summary>
        /// Builds the console command line in a fixed order: target path, the two internal MCP
        /// options, optional /VS, /C and /E, the /R switch, then each config override as "-name
        /// value". For example, path C:\s\a.sln with IPC name N and nothing else gives "C:\s\a.sln"
        /// "/McpCircularMode" "/McpIpcName" "N" "/VS" "dotnet".
        /// </summary>
        private static string buildConsoleArguments(McpStartSessionRequest request, FilePath targetPath, string ipcName)
        {
            var arguments = new List<string>();
            arguments.Add(targetPath.AbsolutePath);
            arguments.Add("/McpCircularMode");
            arguments.Add("/McpIpcName");
            arguments.Add(ipcName);

            addOption(arguments, "/VS", request.VisualStudioVersion.IsEmptyOrNull() ? DefaultVisualStudioVersion : request.VisualStudioVersion);
            // The config file path is made absolute here because the console runs with its own
            // directory as the working directory.
            addOption(arguments, "/C", normaliseOptionalFile(request.ConfigFile));
            addOption(arguments, "/E", request.EngineMode);
            addSwitch(arguments, "/R", request.RestoreNugetPackages);

            var configOverrides = request.GetConfigOverridesForConsole();
            if (configOverrides != null)
            {
                foreach (var setting in configOverrides)
                    addSetting(arguments, setting.Key, setting.Value);
            }

            return joinArguments(arguments);
        }

        /// <summary>
        /// Reads a start request from raw JSON and returns the command line it would produce, using
        /// a fixed IPC name. No process is started.
        /// </summary>
        internal static string BuildConsoleArguments(JObject arguments, string targetPath)
        {
            var request = new McpStartSessionRequest();
            request.Read(arguments);
            return buildConsoleArguments(request, FilePath.FromAbsoluteOrRelativePath(targetPath, null), "NCrunch.MCP.Test");
        }

        /// <summary>
        /// An empty or null value leaves out both the option name and its value.
        /// </summary>
        private static void addOption(IList<string> arguments, string optionName, string value)
        {
            if (value.IsEmptyOrNull())
                return;

            arguments.Add(optionName);
            arguments.Add(value);
        }

        private static string normaliseOptionalFile(string value)
        {
            if (value.IsEmptyOrNull())
                return value;

            return FilePath.FromAbsoluteOrRelativePath(value, null).AbsolutePath;
        }

        private static void addSwitch(IList<string> arguments, string optionName, bool value)
        {
            if (value)
                arguments.Add(optionName);
        }

        /// <summary>
        /// Every override name is validated, and a null value is rejected. An empty string is
        /// allowed and is passed as "".
        /// </summary>
        private static void addSetting(IList<string> arguments, string settingName, string value)
        {
            validateSettingName(settingName);

            if (value == null)
                throw new InvalidOperationException("StartSession config override '" + settingName + "' must not have a null value");

            arguments.Add("-" + settingName);
            arguments.Add(value);
        }

        private static void validateSettingName(string settingName)
        {
            if (settingName.IsEmptyOrNull())
                throw new InvalidOperationException("StartSession config override names must not be empty");

            // A leading / or -, whitespace or a double quote is rejected. Such names would form a
            // different option once the "-" prefix is added, or would break argument splitting.
            if (settingName.StartsWith("/") || settingName.StartsWith("-") ||
                settingName.IndexOfAny(new[] { ' ', '\t', '\r', '\n', '"' }) >= 0)
                throw new InvalidOperationException("Invalid StartSession config override name: " + settingName);

            // The internal options are blocked in any case, so a caller cannot redirect the
            // console to another IPC name.
            if (String.Equals(settingName, "McpCircularMode", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(settingName, "McpIpcName", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(settingName + " is internal to NCrunch.MCP.exe and cannot be supplied by callers");
        }

        /// <summary>
        /// Quotes each argument and joins them with single spaces.
        /// </summary>
        private static string joinArguments(IList<string> arguments)
        {
            string result = "";
            foreach (var argument in arguments)
            {
                if (result.Length > 0)
                    result += " ";

                result += quote(argument);
            }

            return result;
        }

        private static FilePath locateConsoleExecutable()
        {
            // Looks beside the running application, not in the current directory, so relative
            // working directories do not affect which console is launched.
            var nCrunchMCPConsoleDirectory = DirectoryPath.FromAbsoluteOrRelativePath(AppDomain.CurrentDomain.BaseDirectory, null);
            var consolePath = nCrunchMCPConsoleDirectory.GetFile(ConsoleExecutableName, false);
            if (consolePath.Exists())
                return consolePath;

            throw new InvalidOperationException(
                "Unable to locate NCrunch.exe beside NCrunch.MCP.exe at " + AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// Quotes one argument using the standard Windows command-line rules. Backslashes are
        /// literal unless they come before a quote: before an embedded quote they are doubled and
        /// the quote is escaped, and before the closing quote they are doubled. For example, a"b
        /// becomes "a\"b", a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
        /// </summary>
        private static string quote(string value)
        {
            if (value == null)
                return "\"\"";

            var result = "\"";
            var backslashes = 0;

            foreach (var character in value)
            {
                if (character == '\\')
                {
                    // Backslashes are only counted here, because how many to write depends on the
                    // next character.
                    backslashes++;
                    continue;
                }

                if (character == '"')
                {
                    result += new string('\\', backslashes * 2 + 1);
                    result += character.ToString();
                    backslashes = 0;
                    continue;
                }

                if (backslashes > 0)
                {
                    result += new string('\\', backslashes);
                    backslashes = 0;
                }

                result += character.ToString();
            }

            // Trailing backslashes are doubled so the closing quote added next is not escaped.
            if (backslashes > 0)
                result += new string('\\', backslashes * 2);

            result += "\"";
            return result;
        }

        /// <summary>
        /// Same teardown as ShutdownServer, but without building a result.
        /// </summary>
        public void Shutdown()
        {
            ActiveSession[] sessions;

            lock (_syncRoot)
            {
                _serverShutdownRequested = true;
                sessions = _sessions.Values.ToArray();
                _sessions.Clear();
            }

            foreach (var session in sessions)
                shutdownSession(session);
        }

        /// <summary>
        /// Stops one session in steps: IPC shutdown request, wait, kill, wait again, then release
        /// everything. It can block for up to the shutdown wait plus the kill wait plus the join
        /// wait, which is 31 seconds with the defaults.
        /// </summary>
        private void shutdownSession(ActiveSession session)
        {
            if (session == null)
                return;

            // The exit watcher is detached first, so onEngineExited does not race this teardown by
            // disposing the same resources.
            session.StopWatchingEngineExit();

            var process = session.EngineProcess;
            // Sessions without a process (IDE-hosted) only lose their connection, and the engine
            // itself is left running.
            if (process == null)
            {
                session.DisposeIpcConnection();
                return;
            }

            // The shutdown request runs on a background thread so a stalled remote call cannot
            // block this wait or keep the process alive. It takes ToolCallSyncRoot, so it waits
            // for any tool call in flight, and it closes the IPC connection even if the request
            // fails.
            var shutdownThread = new Thread(() =>
            {
                try
                {
                    lock (session.ToolCallSyncRoot)
                    {
                        if (session.ControlSurface != null)
                            session.ControlSurface.Shutdown();
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Failed to request NCrunch engine shutdown: " + ex.Message);
                }
                finally
                {
                    session.DisposeIpcConnection();
                }
            });
            shutdownThread.IsBackground = true;
            shutdownThread.Name = "NCrunch.McpEngineShutdown";
            shutdownThread.Start();

            // If the engine does not exit within the shutdown wait, the job is released and the
            // process is killed. InvalidOperationException from Kill means the process has already
            // exited and is ignored.
            if (!process.HasExited && !process.WaitForExit(_consoleShutdownTimeoutInMilliseconds))
            {
                session.DisposeProcessJob();
                if (!process.HasExited)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }

            // Throws if the process survives even the kill wait. The session's process is then not
            // detached or disposed, which lets StopSession's failure path return the session to
            // use.
            if (!process.HasExited && !process.WaitForExit(_consoleKillTimeoutInMilliseconds))
                throw new InvalidOperationException("NCrunch engine process " + session.EngineProcessId + " did not exit after shutdown was requested");

            // A stuck IPC thread after the process has exited is only logged, because the
            // connection no longer matters.
            if (!shutdownThread.Join(_ipcShutdownJoinTimeoutInMilliseconds))
                Console.Error.WriteLine("NCrunch engine IPC shutdown did not complete after process exit for session: " + session.SessionId);

            session.DisposeProcessJob();
            // Stopping the asynchronous reads can throw InvalidOperationException when no read is
            // active; this is ignored.
            try
            {
                process.CancelOutputRead();
            }
            catch (InvalidOperationException)
            {
            }

            try
            {
                process.CancelErrorRead();
            }
            catch (InvalidOperationException)
            {
            }

            // The process is detached from the session before disposal, so later disposeSession
            // calls do not dispose it again.
            session.DetachEngineProcess();
            process.Dispose();
        }

        /// <summary>
        /// Releases a session's resources without asking the engine to stop. It is used when the
        /// engine has already exited, its pipe has closed, or an attach failed. It does nothing for
        /// null.
        /// </summary>
        private static void disposeSession(ActiveSession session)
        {
            if (session == null)
                return;

            session.StopWatchingEngineExit();
            session.DisposeIpcConnection();
            session.DisposeProcessJob();
            // For IDE-hosted sessions there is no process to detach, so only the connection and
            // the job are released.
            var process = session.DetachEngineProcess();
            if (process != null)
                process.Dispose();
        }
    }
}
