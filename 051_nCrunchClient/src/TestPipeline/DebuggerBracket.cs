/*
 * Bracket for debugger runs: it accepts only groups that use the debugger, or any group when
 * forced, keeps them in arrival order and sets no execution-time limit.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Client.TestPipeline
{
	class DebuggerBracket : IBracket
	{
		private IList<TestPipelineGroup> _testGroups = new List<TestPipelineGroup>();

		public TimeSpan MaxTotalExecutionTime
		{
			get { return TimeSpan.MaxValue; }
		}

		public IList<TestPipelineGroup> TestGroups
		{
			get { return _testGroups; }
		}

		public bool TryAcceptTests(TestPipelineGroup testGroup, bool force)
		{
			if (force || testGroup.UsesDebugger)
			{
				TestGroups.Add(testGroup);
				return true;
			}

			return false;
		}
	}
}
