/*
 * Formats log lines and routes them to writers. LogLine prefixes a timestamp, the thread's custom
 * name and the managed thread id, while LogBareLine adds no prefix. Both end in logLine, which
 * drops everything once GoDeaf has run. Otherwise it feeds every line to the overridable
 * logVerboseData hook. It then writes lines at or above LogVerbosity to the current thread's
 * writer, if any, and to the writer resolved from ServiceLocator.
 */
using System;
using System.Threading;
using nCrunch.Common.Logging;

namespace nCrunch.Common
{
	public partial class CommonLogger : ILogger
	{
		private int mnGoDeaf = 0;
		private LogVerbosity meLogVerbosity;

		private readonly ILogWriter Writer = ServiceLocator.Get<ILogWriter>();

		public CommonLogger()
		{
		}

		public void GoDeaf()
		{
			// Atomic write. Nothing in this class resets the flag, so an instance stays silent
			// from then on.
			Interlocked.Exchange( ref mnGoDeaf, 1 );
		}

		public virtual LogVerbosity LogVerbosity
		{
			get { return meLogVerbosity; }
			set { meLogVerbosity = value; }
		}

		public virtual void LogLine( LogVerbosity verbosity, string line )
		{
			var t = DateTime.Now;

			line = "[" + t.ToString( "yyyyMMdd HH:mm:ss.fffffff" ) + "# Thread: " + Thread.CurrentThread.GetCustomName() + "# " + Thread.CurrentThread.ManagedThreadId + "] " + line;

			logLine( verbosity, line );
		}

		public void LogLine( LogVerbosity verbosity, string formattedLine, params object[] parameters )
		{
			LogLine( verbosity, String.Format( formattedLine, parameters ) );
		}

		public void LogBareLine( LogVerbosity verbosity, string line )
		{
			logLine( verbosity, line );
		}

		public void LogLine( string formattedLine, params object[] parameters )
		{
			LogLine( LogVerbosity.Normal, formattedLine, parameters );
		}

		public void LogBareLine( string line )
		{
			LogBareLine( LogVerbosity.Normal, line );
		}

		public void LogLine( string line )
		{
			LogLine( LogVerbosity.Normal, line );
		}

		private void logLine( LogVerbosity verbosity, string line )
		{
			if( mnGoDeaf == 1 )
				return;

			logVerboseData( line + Environment.NewLine );
			
			// The hook runs before this check, so a line below LogVerbosity still reaches
			// logVerboseData but no writer.
			if( verbosity < LogVerbosity )
				return;

			ILogWriter threadLogWriter = Thread.CurrentThread.GetLogWriter();
			if( threadLogWriter != null )
				threadLogWriter.WriteLine( line, verbosity );

			Writer.WriteLine( line, verbosity );
		}

		protected virtual void logVerboseData( string data )
		{
		}
	}
}
