/*
 * Base for one source of setting values. A null result means this source declares no value, and
 * the engine then asks the next block. Simple mode is allowed unless a block overrides this
 * method.
 */
using nCrunch.Common;
using nCrunch.Common.Settings;

namespace nCrunch.Core.Settings
{
    public abstract class SettingsBlock
    {
        public abstract object GetSettingValue(ISetting setting, ComponentUniqueName applicableComponent);

        public abstract object GetSettingValue(ISetting setting, bool considerEngineModes = true);

        public virtual bool IsSimpleModeAllowed()
        {
            return true;
        }
    }
}
