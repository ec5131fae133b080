/*
 * Scrambles task scheduling: each pipeline group gets a random priority just below a fixed
 * ceiling, and about one call in twenty yields a new process tag.
 */
using System;
using nCrunch.Client.Model;
using nCrunch.Core.Processing;

namespace nCrunch.Client.TestPipeline
{
	public class ChurnModeTaskGenerationModifier : ITaskGenerationModifier
	{
		private Random _random = new Random();

		private int _maxPriority;

		public ChurnModeTaskGenerationModifier(int maxPriority)
		{
			_maxPriority = maxPriority;
		}

		public void CalculatePipelineGroupPriority(TestPipelineGroup pipelineGroup)
		{
			// The upper bound of Next is exclusive, so a maxPriority of 5000 gives a priority from
			// 4000 to 4999.
			pipelineGroup.Priority = _random.Next(_maxPriority - 1000, _maxPriority);
			Console.WriteLine(pipelineGroup.Tests[0].TestName + " given priority of " + pipelineGroup.Priority);
		}

		public Guid? GetNewProcessTag()
		{
			if (_random.Next(100) < 5)
				return Guid.NewGuid();
			return default(Guid?);
		}
	}
}
