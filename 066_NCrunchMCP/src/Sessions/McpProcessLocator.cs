using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;

namespace NCrunch.MCP
{
	/// <summary>
	/// Finds the process an MCP server was started under, such as the IDE that launched it. Parents
	/// are read from WMI on Windows and from /proc/&lt;pid&gt;/stat elsewhere.
	/// </summary>
	public class McpProcessLocator
	{
		/// <summary>
		/// Walks up from the current process's parent and returns the ID of the first ancestor whose
		/// name matches, with or without its ".exe" and ignoring case; 0 when there is none or the
		/// lookup failed (the failure is handed back in error).
		/// </summary>
		public int GetAncestorProcessIdForCurrentProcess(string exeName, out Exception error)
		{
			error = null;
			try
			{
				var visited = new HashSet<int>();
				string name;
				var processId = getParentProcessId(Process.GetCurrentProcess().Id, out name);

				while (processId > 0 && visited.Add(processId))
				{
					int parentProcessId = getParentProcessId(processId, out name);
					if (name != null && namesMatch(name, exeName))
						return processId;

					processId = parentProcessId;
				}
			}
			catch (Exception ex)
			{
				error = ex;
			}

			return 0;
		}

		private static bool namesMatch(string processName, string exeName)
		{
			return string.Equals(withoutExe(processName), withoutExe(exeName), StringComparison.OrdinalIgnoreCase);
		}

		private static string withoutExe(string name)
		{
			return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
		}

		/// <summary>
		/// The parent's ID and this process's own name; 0 and null when the process is gone.
		/// </summary>
		private static int getParentProcessId(int processId, out string name)
		{
			if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
				return getParentProcessIdFromProc(processId, out name);

			using (var searcher = new ManagementObjectSearcher("SELECT Name, ParentProcessId FROM Win32_Process WHERE ProcessId = " + processId))
			{
				foreach (ManagementObject process in searcher.Get())
				{
					name = (string)process["Name"];
					return (int)(uint)process["ParentProcessId"];
				}
			}

			name = null;
			return 0;
		}

		/// <summary>
		/// /proc/&lt;pid&gt;/stat reads "pid (name) state ppid ..."; the name may itself hold spaces or
		/// brackets, so the fields are taken after the last ')'.
		/// </summary>
		private static int getParentProcessIdFromProc(int processId, out string name)
		{
			name = null;
			string stat;
			try
			{
				stat = File.ReadAllText("/proc/" + processId + "/stat");
			}
			catch (IOException)
			{
				return 0;
			}

			var nameStart = stat.IndexOf('(');
			var nameEnd = stat.LastIndexOf(')');
			name = stat.Substring(nameStart + 1, nameEnd - nameStart - 1);
			var fields = stat.Substring(nameEnd + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			return int.Parse(fields[1]);
		}
	}
}
