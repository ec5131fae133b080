/*
 * Base class for a source of setting values that SettingsEngine queries in order. A null return
 * means the block declares no value, and simple mode stays allowed unless a block overrides it.
 */
using nCrunch.Common;
using nCrunch.Common.Settings;

namespace nCrunch.Core.Settings
{
    public abstract class SettingsBlock
    {
        public abstract object GetSettingValue(ISetting setting, ComponentUniqueName applicableComponent);
        public abstract object GetSettingValue(ISetting setting, bool considerEngineModes  = true);

        public virtual bool IsSimpleModeAllowed()
        {
            return true;
        }
    }
}
