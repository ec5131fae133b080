/*
 * Resolves the name and size of the shared log buffer and publishes both as process environment
 * variables, which processes started later from this one inherit by default. The name is resolved
 * lazily under a lock, and the first call to ResolveLogBufferSize fixes the size. Per-listener
 * event names are built from the buffer name.
 */
using System;
using System.Diagnostics;

namespace nCrunch.Common.Logging
{
    public static class LogBufferSyncHelper
    {
        private static object _lockHandle = new object();
        private static string _logBufferName;
        private static int? _logBufferSize;

        private const string _environmentVariablePrefix = "NCrunch";

        public const string LogBufferEnvironmentVariableName = _environmentVariablePrefix + ".LogBufferName";
        public const string LogBufferSizeEnvironmentVariableName = _environmentVariablePrefix + ".LogBufferSize";

        public static string LogBufferName
        {
            get
            {
                lock (_lockHandle)
                {
                    // A value inherited through the environment wins; otherwise the name comes
                    // from this process id, e.g. process 4120 gives "NCrunchLog_4120", and it is
                    // written back so child processes share it.
                    if (_logBufferName == null)
                    {
                        _logBufferName = Environment.GetEnvironmentVariable(LogBufferEnvironmentVariableName);

                        if (_logBufferName == null)
                        {
                            _logBufferName = "NCrunchLog_" + Process.GetCurrentProcess().Id;

                            Environment.SetEnvironmentVariable(LogBufferEnvironmentVariableName, _logBufferName);
                        }
                    }

                    return _logBufferName;
                }
            }
            // Replaces the cached name and republishes it; a null value removes the variable, so
            // the next get falls back to the process-id name.
            set
            {
                lock (_lockHandle)
                {
                    _logBufferName = value;
                    Environment.SetEnvironmentVariable(LogBufferEnvironmentVariableName, _logBufferName);
                }
            }
        }

        /// <summary>
        /// The first call fixes the size for the rest of the process: an inherited environment
        /// value overrides requestedSize, otherwise requestedSize is stored and published. Later
        /// calls return the cached value whatever they ask for.
        /// </summary>
        public static int ResolveLogBufferSize(int requestedSize)
        {
            if (_logBufferSize != null)
                return _logBufferSize.Value;

            if (Environment.GetEnvironmentVariable(LogBufferSizeEnvironmentVariableName) == null)
            {
                Environment.SetEnvironmentVariable(LogBufferSizeEnvironmentVariableName, requestedSize.ToString());
                _logBufferSize = requestedSize;
                return requestedSize;
            }
            
            // int.Parse throws if the inherited value is not a valid integer.
            _logBufferSize = int.Parse(Environment.GetEnvironmentVariable(LogBufferSizeEnvironmentVariableName));
            return _logBufferSize.Value;
        }

        public static string GetListenerDataAvailableEventName(int listenerId)
        {
            // e.g. buffer "NCrunchLog_4120" and listener 2 give "NCrunchLog_4120_DataAvailable2".
            return LogBufferName + "_DataAvailable" + listenerId;
        }

        public static string GetListenerDataExtractedEventName(int listenerId)
        {
            return LogBufferName + "_DataExtracted" + listenerId;
        }
    }
}
