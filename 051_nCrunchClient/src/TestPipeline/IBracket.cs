/*
 * Holds test pipeline groups under a maximum total execution time; TryAcceptTests returns whether
 * it takes a further group.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Client.TestPipeline
{
	public interface IBracket
	{
		TimeSpan MaxTotalExecutionTime { get; }

		IList<TestPipelineGroup> TestGroups { get; }

		bool TryAcceptTests(TestPipelineGroup testGroup, bool force);
	}
}
