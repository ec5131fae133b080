using System;
using System.Diagnostics;

namespace nCrunch.Common
{
	public static class ProcessHelper
	{
		/// <summary>
		/// True while a process with the id is running; a process that has exited, or an id no
		/// process has, gives false.
		/// </summary>
		public static bool CheckProcessExists(int processId)
		{
			try
			{
				using (var process = Process.GetProcessById(processId))
					return !process.HasExited;
			}
			catch (ArgumentException)
			{
				return false;
			}
			catch (InvalidOperationException)
			{
				return false;
			}
		}
	}
}
