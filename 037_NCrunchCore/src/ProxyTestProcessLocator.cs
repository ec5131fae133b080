/*
 * Chooses a mocking-framework runner executable to host a test process, based on which mocking
 * assembly the test project references, and builds that runner's command line. LocateProxyProcess
 * checks for TypeMock first, then JustMock. GetProxyProcessArguments then wraps the target process
 * path and arguments in the syntax that matches the returned runner's file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.Win32;

using nCrunch.Common.IO;

namespace nCrunch.Core
{
	public class ProxyTestProcessLocator : IProxyTestProcessLocator
	{
		public FilePath LocateProxyProcess(IList<FilePath> referencedAssemblyFilePaths)
		{
			FilePath resultFilePath = null;
			// TypeMock wins when both are referenced; if TypeMock is referenced but no runner is
			// found, the JustMock check still runs.
			if (targetComponentUsesReference(referencedAssemblyFilePaths, "TypeMock.dll"))
				resultFilePath = tryToFindTypeMockInstallation();

			if (resultFilePath != null)
				return resultFilePath;

			if (targetComponentUsesReference(referencedAssemblyFilePaths, "Telerik.JustMock.dll"))
				return tryToFindJustMockProxyProcessPath();

			return null;
		}

		private FilePath tryToFindJustMockProxyProcessPath()
		{
			// The Wow6432Node key is read first, and the key without it is read only when that
			// lookup gives no folder.
			var installationFolder = DirectoryPath.FromAbsolutePath(ReadInstallationRegistryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Telerik\JustMock", "BinaryPath"));
			if (installationFolder == null)
				installationFolder = DirectoryPath.FromAbsolutePath(ReadInstallationRegistryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Telerik\JustMock", "BinaryPath"));

			if (installationFolder == null)
				return null;

			// Telerik.JustMock.Console.exe is preferred over JustMockRunner.exe when both exist in
			// the folder.
			var runnerExePath = FilePath.FromDirectory(installationFolder, "Telerik.JustMock.Console.exe");
			if (runnerExePath.Exists())
				return runnerExePath;

			// Fall back to the newer JustMockRunner
			runnerExePath = FilePath.FromDirectory(installationFolder, "JustMockRunner.exe");
			return runnerExePath.Exists()
				? runnerExePath
				: null;
		}

		/// <summary>
		/// Reads the installation registry value.
		/// </summary>
		/// <param name="keyName">Name of the key.</param>
		/// <param name="valueName">Name of the value.</param>
		/// <returns>The value in the Registry, or <c>null</c> if the value doesn't exist.</returns>
		protected virtual string ReadInstallationRegistryValue(string keyName, string valueName)
		{
			return (string)Registry.GetValue(keyName, valueName, null);
		}

		public static string GetProxyProcessArguments(FilePath proxyProcessFilePath, FilePath processFilePath, string arguments)
		{
			// Only this file name gets the runadvanced syntax; TMockRunner.exe and
			// JustMockRunner.exe both get the unescaped form below.
			if (proxyProcessFilePath.GetFileName().Equals("Telerik.JustMock.Console.exe", StringComparison.InvariantCultureIgnoreCase))
				return "runadvanced --command " + quoteCommandLineArgument(processFilePath.AbsolutePath) + " --command-args " + quoteCommandLineArgument(arguments);

			// TypeMock's command line parser is trivial and does not support escaping.
			// It happily accepts method names and class names containing spaces and quotes.
			// We also don't need to quote the working directory (nor does TypeMock support it).
			return string.Format("\"{0}\" {1}", processFilePath, arguments);
		}

		/// <summary>
		/// Applies the Windows argument-quoting rules. Backslashes before a quote are doubled plus
		/// one, so a\"b becomes "a\\\"b". A trailing backslash run is doubled, so dir\ becomes
		/// "dir\\" and does not escape the closing quote.
		/// </summary>
		static string quoteCommandLineArgument(string argument)
		{
			var quoted = new StringBuilder("\"");
			int backslashCount = 0;
			foreach (var c in argument)
			{
				if (c == '\\') backslashCount++;
				else
				{
					// Backslashes not followed by a quote stay as they are.
					quoted.Append('\\', c == '"' ? backslashCount * 2 + 1 : backslashCount);
					quoted.Append(c);
					backslashCount = 0;
				}
			}
			quoted.Append('\\', backslashCount * 2);
			quoted.Append('"');
			return quoted.ToString();
		}

		private bool targetComponentUsesReference(IList<FilePath> referencedAssemblyFilePaths, String referenceFileName)
		{
			// Only the file name is compared, case-insensitively, so the assembly's folder does
			// not matter.
			return referencedAssemblyFilePaths.Any(r => r.GetFileName().Equals(referenceFileName, StringComparison.InvariantCultureIgnoreCase));
		}

		private FilePath tryToFindTypeMockInstallation()
		{
			var typeMockInstallationDir = DirectoryPath.FromAbsolutePath(ReadInstallationRegistryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\TypeMock\TypeMock.NET", "InstallDir"));
			if (typeMockInstallationDir == null)
				typeMockInstallationDir = DirectoryPath.FromAbsolutePath(ReadInstallationRegistryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\TypeMock\TypeMock.NET", "InstallDir"));

			if (typeMockInstallationDir == null)
				return null;

			var typeMockRunnerPath = FilePath.FromDirectory(typeMockInstallationDir, "TMockRunner.exe");
			// An install folder without the runner counts as not installed.
			if (!typeMockRunnerPath.Exists())
				return null;

			return typeMockRunnerPath;
		}
	}
}
