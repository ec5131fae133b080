/*
 * Records the directory holding this assembly in a process environment variable and reads it back
 * later. Child processes started after the set call inherit it, so they can locate the outer
 * install.
 */
using System;
using nCrunch.Common.IO;

namespace nCrunch.Common
{
	public static class InstallPathHelper
	{
		private const string _environmentVariableName = "NCrunch.InstallPath";

		public static void SetNCrunchInstallPath()
		{
			var assemblyLocation = ExecutionPlatform.GetAssembly(typeof(InstallPathHelper));
			var path = assemblyLocation.GetLocationOnDisk(true).Directory.AbsolutePath;
			Environment.SetEnvironmentVariable(_environmentVariableName, path);
		}

		/// <summary>
		/// Reads only what SetNCrunchInstallPath stored in this or a parent process.
		/// </summary>
		public static DirectoryPath GetOuterNCrunchInstallPath()
		{
			var path = Environment.GetEnvironmentVariable(_environmentVariableName);
			return DirectoryPath.FromAbsolutePath(path);
		}
	}
}
