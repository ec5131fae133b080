/*
 * Sets up the engine for test runs. Construction sets the global log verbosity to Everything and
 * registers AutoNugetRestoreMode as the INugetRestoreMode. The first queued task registers an
 * EngineWorkCompletionMonitor.
 */
using nCrunch.Client.ComponentLoader;
using nCrunch.Client.Processing;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;

namespace nCrunch.Client.TestHarness
{
	public class EngineTestHarness
	{
		/// <summary>
		/// Set on the first TaskQueuedEvent, so later events do not register another monitor.
		/// </summary>
		private bool _isBeingMonitored;

		public EngineTestHarness()
		{
			EventRouter.SubscribeTo<TaskQueuedEvent>(taskQueued);
			ServiceLocator.Get<IClientSettingsBlock>()
				.SetSettingValue(new TargetedSetting(ServiceLocator.Get<CoreSettings>().LogVerbosity, new GlobalSettingsTarget()), Common.Logging.LogVerbosity.Everything);

			ServiceLocator.Instance.AddInstance<INugetRestoreMode>(new AutoNugetRestoreMode());
		}

		private void taskQueued(TaskQueuedEvent e)
		{
			if (_isBeingMonitored)
				return;

			ServiceLocator.Instance.AddInstance(new EngineWorkCompletionMonitor());
			_isBeingMonitored = true;
		}
	}
}
