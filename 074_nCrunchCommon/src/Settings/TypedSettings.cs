/*
 * Typed setting classes that differ in which SettingKind flags they accept. Each constructor
 * checks its flags by bit test after the base constructor has stored the values.
 * NonComponentSetting and ComponentSetting report typeof(TValueType) as ValueType, and
 * ComponentTaskSetting inherits that.
 */
using System;

namespace nCrunch.Common.Settings
{
    [Serializable]
    public class NonComponentSetting<TValueType> : Setting<TValueType>
    {
        public NonComponentSetting(string id, string name, string category, ISettingChangeHandler changeHandler, SettingKind kind, SettingKind primaryKind, TValueType defaultValue, string description) 
            : base(id, name, category, changeHandler, kind, primaryKind, defaultValue, description)
        {
            // Rejects any kind with the Component bit set.
            if ((kind & SettingKind.Component) != 0)
                throw new Exception("Project setting must not be of SettingKind.Project");
        }

        public override Type ValueType => typeof(TValueType);
    }

    [Serializable]
    public class ComponentSetting<TValueType> : Setting<TValueType>
    {
        public ComponentSetting(string id, string name, string category, ISettingChangeHandler changeHandler, SettingKind kind, SettingKind primaryKind, TValueType defaultValue, string description) 
            : base(id, name, category, changeHandler, kind, primaryKind, defaultValue, description)
        {
            // Requires the Component bit; other bits may be set as well.
            if ((kind & SettingKind.Component) == 0)
                throw new Exception("Project setting must be of SettingKind.Project");
        }

        public override Type ValueType => typeof(TValueType);
    }

    [Serializable]
    public class ComponentTaskSetting<TValueType> : ComponentSetting<TValueType>
    {
        /// <summary>
        /// Has no change handler: null is always passed to the base.
        /// </summary>
        public ComponentTaskSetting(string id, string name, string category, SettingKind kind, SettingKind primaryKind, TValueType defaultValue, string description) 
            : base(id, name, category, null, kind, primaryKind, defaultValue, description)
        {
            if ((kind & SettingKind.Component) == 0)
                throw new Exception("Project setting must be of SettingKind.Project");

            // Needs both the Component and Task bits, so a kind with only Component set throws
            // here.
            if ((kind & SettingKind.Task) == 0)
                throw new Exception("Project task setting must be of SettingKind.Task");
        }
    }
}
