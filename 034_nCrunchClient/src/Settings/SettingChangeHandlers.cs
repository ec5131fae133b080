/*
 * Setting change handlers that react to a new value, mostly by publishing an event through
 * EventRouter so the client can refresh coverage, metrics exclusions, the status icon, colours or
 * fonts, or request a reset or IDE restart. No handler uses the project path argument. The
 * processor affinity handler also reapplies affinity to all threads before requesting a reset. The
 * test task termination handler sends the new boolean in its own event type.
 */
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.UI;
using nCrunch.Client.UI.MetricsTree;
using nCrunch.Client.UI.StatusIcon;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;
using nCrunch.Core.Events;
using nCrunch.Common;

namespace nCrunch.Client.Settings
{
	public class CodeCoverageUpdateChangeHandler : ISettingChangeHandler
	{
		public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
		{
			EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent());
		}
	}

	public class EngineHostingStrategyChangeHandler : ISettingChangeHandler
	{
		public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
		{
			// Moving away from the Internal strategy needs an IDE restart; any other old value
			// needs only a system reset.
			if ((EngineHostingStrategy) oldValue == EngineHostingStrategy.Internal)
			{
				EventRouter.Publish(new IdeRestartRequiredEvent());
				return;
			}
			EventRouter.Publish(new SystemResetRequiredEvent());
		}
	}

	public class IdeRestartChangeHandler : ISettingChangeHandler
	{
		public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
		{
			EventRouter.Publish(new IdeRestartRequiredEvent());
		}
	}

	public class MetricsExclusionsUpdateChangeHandler : ISettingChangeHandler
	{
		public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
		{
			EventRouter.Publish(new MetricsExclusionsUpdatedEvent());
		}
	}

	public class ProcessorAffinityChangeHandler : ISettingChangeHandler
	{
		public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
		{
			// Affinity is reapplied at once, and only then is the system reset requested.
			ServiceLocator.Get<IThreadAffinitiser>().ApplyProcessorAffinityToAllThreads();
			EventRouter.Publish(new SystemResetRequiredEvent());
		}
	}

	public class StatusIconRefreshChangeHandler : ISettingChangeHandler
	{
		public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
		{
			EventRouter.Publish(new StatusIconNeedsRefreshEvent());
		}
	}

	public class TestTaskTerminationSettingChangeHandler : ISettingChangeHandler
	{
		public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
		{
			// newValue is unboxed to bool, so the setting behind this handler must hold a boolean.
			EventRouter.Publish(new TestTaskTerminationSettingChangedEvent((bool) newValue));
		}
	}

	/// <summary>
	/// Carries the new termination setting value; its event summary is that value's text, such as
	/// True.
	/// </summary>
	public class TestTaskTerminationSettingChangedEvent : RoutedEvent
	{
		private bool newValue;

		public TestTaskTerminationSettingChangedEvent(bool newValue)
		{
			this.newValue = newValue;
		}

		public bool NewValue
		{
			get { return newValue; }
		}

		protected override string GetEventSummary()
		{
			return NewValue.ToString();
		}
	}

	public class UIColorConfigurationChangeHandler : ISettingChangeHandler
	{
		public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
		{
			EventRouter.Publish(new UIColorConfigurationChangedEvent());
		}
	}

	public class UIFontConfigurationChangeHandler : ISettingChangeHandler
	{
		public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
		{
			EventRouter.Publish(new UIFontConfigurationChangedEvent());
		}
	}

	public class UIFontConfigurationChangedEvent : RoutedEvent
	{
		/// <summary>
		/// The event has no data, so its summary is null.
		/// </summary>
		protected override string GetEventSummary()
		{
			return null;
		}
	}
}
