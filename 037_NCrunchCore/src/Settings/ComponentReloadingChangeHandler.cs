/*
 * Reacts to a setting change by publishing an event: a change with no project file path triggers a
 * system-wide reset, otherwise only that project is reported as changed.
 */
using System;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.Events;

namespace nCrunch.Core.Settings
{
	[Serializable]
	public class ComponentReloadingChangeHandler : ISettingChangeHandler
	{
		public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
		{
			if (applicableComponentProjectFilePath == null)
			{
				EventRouter.Publish(new SystemResetRequiredEvent());
			}
			else
			{
				EventRouter.Publish(new ProjectChangedEvent(applicableComponentProjectFilePath, ProjectChangeSource.UseExistingProjectSource));
			}
		}
	}
}
