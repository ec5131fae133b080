/*
 * Passes each logged chunk's verbosity and text to a callback supplied at construction, so the
 * host decides where engine log output goes.
 */
using System;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.Logging;

namespace nCrunch.RiderIntegration
{
	public class RiderLoggerListener : CoreLogListener
	{
		private readonly Action<LogVerbosity, string> _logFunction;

		public RiderLoggerListener(Action<LogVerbosity, string> logFunction)
		{
			_logFunction = logFunction;
		}

		protected override void handleLoggedChunk(LogDataChunk chunk)
		{
			_logFunction(chunk.Verbosity, chunk.ToString());
		}
	}
}
