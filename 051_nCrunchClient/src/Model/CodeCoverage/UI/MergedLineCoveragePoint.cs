/*
 * Line coverage point backed by public fields, returning the stored test and execution time
 * unchanged through the interface.
 */
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
	public class MergedLineCoveragePoint : IVisibleLineCoveragePoint
	{
		public uint ExecutionTime;
		public ModelTest Test;

		public uint GetExecutionTime()
		{
			return ExecutionTime;
		}

		public ModelTest GetTest()
		{
			return Test;
		}
	}
}
