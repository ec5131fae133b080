/*
 * Computes a pipeline group's priority, returning nothing, and hands out an optional process tag.
 */
using System;

namespace nCrunch.Client.TestPipeline
{
	public interface ITaskGenerationModifier
	{
		void CalculatePipelineGroupPriority(TestPipelineGroup pipelineGroup);

		Guid? GetNewProcessTag();
    }
}
