/*
 * Finds which major versions of the .NET Core runtime are installed. It runs the dotnet executable
 * with --list-runtimes, parses the output, and can report whether a given major version is among
 * them.
 */
using System;
using System.Diagnostics;
using System.Linq;
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.RiderIntegration
{
	public class FrameworkDetection
	{
		public static int[] GetRuntimes()
		{
			var dotnetPath = DotNetCoreSdkDirectory.GetDotNetExeDirectory().GetFile("dotnet.exe");
			// If dotnet.exe is not in the SDK directory, the result is an empty array, not an
			// error.
			if (!dotnetPath.Exists())
				return Array.Empty<int>();

			var process = new Process
			{
				StartInfo = new ProcessStartInfo
				{
					FileName = dotnetPath.AbsolutePath,
					WorkingDirectory = dotnetPath.Directory.AbsolutePath,
					Arguments = "--list-runtimes",
					RedirectStandardOutput = true,
					UseShellExecute = false,
					CreateNoWindow = true
				}
			};
			
			process.Start();
			// The output is read to the end before waiting for exit, so a full output pipe cannot
			// stall the child process.
			var result = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			
			// For a line such as "Microsoft.NETCore.App 8.0.1 [path]", the second space-separated
			// token "8.0.1" yields 8. Other runtime families are dropped, and duplicates stay, so
			// two 6.x runtimes give 6 twice.
			return result
				.Split('\n')
				.Where(r => !string.IsNullOrWhiteSpace(r) && r.StartsWith("Microsoft.NETCore.App"))
				.Select(runtime => runtime.Split(' ')[1])
				.Where(runtime => !string.IsNullOrWhiteSpace(runtime))
				.Select(runtime => int.TryParse(runtime.Split('.')[0], out var majorVersion) ? majorVersion : (int?)null)
				.Where(fw => fw.HasValue)
				.Select(fw => fw!.Value)
				.ToArray();
		}
		
		public static bool ContainsRuntimeWithMajorVersion(int majorVersion)
		{
			return GetRuntimes().Any(fw => fw == majorVersion);
		}
	}
}
