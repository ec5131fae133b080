using System;

namespace nCrunch.Common
{
	/// <summary>
	/// What the operating system running this process can do.
	/// </summary>
	public static class ExecutionEnvironment
	{
		/// <summary>
		/// Windows XP and Server 2003 are NT 5.x; file access monitoring needs a later Windows.
		/// </summary>
		public static bool IsWindowsXP
		{
			get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major == 5; }
		}
	}
}
