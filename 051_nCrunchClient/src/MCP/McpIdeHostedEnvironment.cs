/*
 * Reads and writes the process environment variables that switch on IDE-hosted MCP and name its
 * IPC channel. Enabling sets the flag variable to "1". GetIpcNameForCurrentProcess returns null
 * unless that flag is set. It prefers an explicit IPC name, falls back to the master process ID,
 * and trims the result.
 */
using System;
using nCrunch.Common;

namespace nCrunch.Client.MCP
{
    public static class McpIdeHostedEnvironment
    {
        public const string MasterProcessIdEnvironmentVariableName = "NCrunch.MasterProcessId";
        public const string IdeHostedMcpEnabledEnvironmentVariableName = "NCrunch.MCP.IdeHosted";
        public const string IdeHostedMcpIpcNameEnvironmentVariableName = "NCrunch.MCP.IdeHostedIpcName";
        private const string EnabledValue = "1";

        public static void EnableForCurrentProcess()
        {
            // Clears any earlier explicit name, so the IPC name falls back to the master process
            // ID variable.
            Environment.SetEnvironmentVariable(IdeHostedMcpIpcNameEnvironmentVariableName, null);
            Environment.SetEnvironmentVariable(IdeHostedMcpEnabledEnvironmentVariableName, EnabledValue);
        }

        public static void EnableForCurrentProcess(string ipcName)
        {
            Environment.SetEnvironmentVariable(IdeHostedMcpEnabledEnvironmentVariableName, EnabledValue);
            Environment.SetEnvironmentVariable(IdeHostedMcpIpcNameEnvironmentVariableName, ipcName);
        }

        public static string GetIpcNameForCurrentProcess()
        {
            if (!isEnabledForCurrentProcess())
                return null;

            var ipcName = Environment.GetEnvironmentVariable(IdeHostedMcpIpcNameEnvironmentVariableName);
            if (ipcName.IsEmptyOrNull())
                ipcName = Environment.GetEnvironmentVariable(MasterProcessIdEnvironmentVariableName);

            ipcName = ipcName?.Trim();
            // Example: with no explicit name and a master process ID of " 4321 ", the result is
            // "4321".
            return ipcName.IsEmptyOrNull() ? null : ipcName;
        }

        private static bool isEnabledForCurrentProcess()
        {
            // Only the value "1" enables the mode; the case-insensitive comparison makes no
            // difference for a digit.
            return string.Equals(Environment.GetEnvironmentVariable(IdeHostedMcpEnabledEnvironmentVariableName), EnabledValue, StringComparison.OrdinalIgnoreCase);
        }
    }
}
