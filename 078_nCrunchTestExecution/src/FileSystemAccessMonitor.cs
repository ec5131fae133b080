/*
 * Static hooks for starting, stopping and clearing file-access tracking. As shown, these methods
 * do nothing and GetAndClearAccessedFiles returns a new empty list on each call.
 */
using System.Collections.Generic;
using nCrunch.Common.IO;

namespace nCrunch.TestExecution
{
	public static class FileSystemAccessMonitor
	{
    public static void StartMonitoring(DirectoryPath rdiSnapshotStoragePath) { }

	  public static void StopMonitoring() { }

		public static void ClearAccessedFiles() { }

		public static List<FilePath> GetAndClearAccessedFiles()
		{
			return new List<FilePath>();
		}
	}
}
