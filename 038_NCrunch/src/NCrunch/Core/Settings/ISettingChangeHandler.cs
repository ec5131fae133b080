/*
 * Callback receiving a changed setting's old and new values and component project path.
 */
using nCrunch.Common.IO;

namespace nCrunch.Common.Settings
{
    public interface ISettingChangeHandler
    {
        void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue);
    }
}
