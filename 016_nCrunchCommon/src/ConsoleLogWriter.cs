/*
 * Writes each log line to the console output captured at construction, ignoring verbosity.
 */
using System;
using System.IO;
using nCrunch.Common.Logging;

namespace nCrunch.Common
{
	public class ConsoleLogWriter : ILogWriter
	{
		private TextWriter mrConsoleOut;

		public ConsoleLogWriter()
		{
			mrConsoleOut = Console.Out;
		}

		public void WriteLine( string line, LogVerbosity verbosity )
		{
			mrConsoleOut.WriteLine( line );
		}
	}
}
