/*
 * Runs as an initialisation queue task. It asks the service-located coverage merger to fill in
 * covered lines for the persisted model's tests and components, and forwards merge progress to a
 * tracked initialisation task.
 */
namespace nCrunch.Client.Initialisation
{
	public partial class IndexCodeCoverageDataInitTask : InitQueueTask
	{
		private nCrunch.Client.Model.Persistence.PersistentModelData modelData;

		public IndexCodeCoverageDataInitTask(nCrunch.Client.Model.Persistence.PersistentModelData persistentModelData)
		{
			modelData = persistentModelData;
		}

		public override void Run()
		{
			IndexCodeCoverageDataInitTask.InitialisationProgress progress = new IndexCodeCoverageDataInitTask.InitialisationProgress();
			progress.TrackedTask = new TrackedInitialisationTask(ag.po(-211883706));
			try
			{
				nCrunch.Common.ServiceLocator.Get<nCrunch.Client.Model.CodeCoverage.ICodeCoverageMerger>().PopulateTestCoveredLines(modelData.Tests, modelData.Components, new System.Action<string>(progress.ReportProgress));
			}
			finally
			{
				// The finally block disposes the tracked task whether or not the merge throws.
				if (progress.TrackedTask != null)
				{
					((System.IDisposable)progress.TrackedTask).Dispose();
				}
			}
		}

		private sealed partial class InitialisationProgress
		{
			public TrackedInitialisationTask TrackedTask;
		}
	}
}
