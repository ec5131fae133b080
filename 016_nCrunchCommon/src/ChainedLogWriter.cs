/*
 * Fans each log line out to every supplied writer in order, passing the verbosity through
 * unchanged.
 */
using nCrunch.Common.Logging;
namespace nCrunch.Common
{
	public class ChainedLogWriter : ILogWriter
	{
		private ILogWriter[] mrChainedWriters;

		public ChainedLogWriter( params ILogWriter[] chainedWriters )
		{
			mrChainedWriters = chainedWriters;
		}

		public void WriteLine( string line, LogVerbosity verbosity )
		{
			for( int i = 0; i < mrChainedWriters.Length; i++ )
				mrChainedWriters[ i ].WriteLine( line, verbosity );
		}
	}
}
