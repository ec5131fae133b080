/*
 * Reacts to any change of its setting by publishing a CodeCoverageNeedsUpdatingEvent; the project
 * path and the old and new values are not used.
 */
namespace nCrunch.Client.Settings.ChangeHandlers;

using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;

public class CodeCoverageUpdateChangeHandler : ISettingChangeHandler
{
    public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
    {
        EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent());
    }
}
