/*
 * Unpacks one packed section of the coverage database as a separate queue task, so sections can be
 * unpacked in parallel up to the queue's thread limit.
 */
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Client.ProgressReporting;
using nCrunch.Core;

namespace nCrunch.Client.Initialisation
{
	public class UnpackCoverageDataTask : InitQueueTask
	{
		private int _packedSectionIndex;
		private CoverageDatabase _coverageDatabase;

		public UnpackCoverageDataTask(CoverageDatabase coverageDatabase, int packedSectionIndex)
		{
			_packedSectionIndex = packedSectionIndex;
			_coverageDatabase = coverageDatabase;
		}

		public override InitQueueTaskGroup CreateGroup(ProgressReporter reporter)
		{
			var task = reporter.BeginTask("Unpacking coverage data", ProgressTaskReportingStyle.Percentage, LightweightColor.Colors.LightYellow);
			// The group overwrites this starting value with completed/total section counts as each
			// unpack task starts and completes.
			task.SetAllProgress(0, 1, 1);
			return new InitQueueTaskGroup(task);
		}

		public override void Run()
		{
			_coverageDatabase.UnpackSection(_packedSectionIndex);
		}

		protected override bool IsSingleTask => false;
	}
}
