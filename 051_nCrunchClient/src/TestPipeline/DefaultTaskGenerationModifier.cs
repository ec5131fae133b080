/*
 * Scores a pipeline group by adding fixed weights for a high-priority request, earlier failures,
 * impact, unrun tests and pinned tests. It also hands back the process tag given at construction,
 * unchanged.
 */
using System;
using System.Linq;
using nCrunch.Client.Model;

namespace nCrunch.Client.TestPipeline
{
	public class DefaultTaskGenerationModifier : ITaskGenerationModifier
	{
		private Guid? _newProcessTag;

		public DefaultTaskGenerationModifier(Guid? newProcessTag)
		{
			_newProcessTag = newProcessTag;

		}

		public void CalculatePipelineGroupPriority(TestPipelineGroup pipelineGroup)
		{
			int priority = 0;

			if (pipelineGroup.ExecuteWithHighPriority)
				priority += 10000; //Must always be greater than the pin amount

			if (pipelineGroup.Tests.Any(t => t.HasRun && t.ExecutionOutput.IsFail))
				priority += 100;

			if (pipelineGroup.IsImpacted)
				priority += 300;

			if (pipelineGroup.Tests.Any(t => !t.HasRun))
				priority += 200;

			if (pipelineGroup.Tests.Any(t => t.IsPinned))
				priority += 200;

			// Example: an impacted group with one unrun test scores 300 + 200 = 500, and a pinned
			// test in it raises this to 700.
			pipelineGroup.Priority = priority;
		}

		public Guid? GetNewProcessTag()
		{
			return _newProcessTag;
		}
	}
}
