/*
 * Defines setting classes that differ in which SettingKind flags they accept. Each constructor
 * checks the kind bit mask after the base constructor runs and throws if the Component or Task bit
 * does not match. UnknownSetting wraps an unrecognized id as a string setting with Unknown kinds,
 * no change handler and an empty default. Each class reports its value type through ValueType.
 */
namespace nCrunch.Common.Settings
{
    public class UnknownSetting : Setting<string>
    {
        public UnknownSetting(string id) :
            base(id, "Unknown Setting: " + id, "Unknown", null, SettingKind.Unknown, SettingKind.Unknown, "", "")
        {
        }

        public override System.Type ValueType
        {
            get
            {
                // Fixed to string whatever the id, matching the Setting<string> base.
                return typeof(string);
            }
        }
    }

    [System.Serializable]
    public class NonComponentSetting<TValueType> : Setting<TValueType>
    {
        public NonComponentSetting(string id, string name, string category, ISettingChangeHandler changeHandler,
             SettingKind kind, SettingKind primaryKind, TValueType defaultValue, string description) :
            base(id, name, category, changeHandler, kind, primaryKind, defaultValue, description)
        {
            // Any mask with the Component bit set throws, even if other bits are also set; for
            // example, Component|Task throws here but is what ComponentTaskSetting requires.
            if ((kind & SettingKind.Component) != 0)
            {
                throw new System.Exception("Project setting must not be of SettingKind.Project");
            }
        }

        public override System.Type ValueType
        {
            get
            {
                return typeof(TValueType);
            }
        }
    }

    [System.Serializable]
    public class ComponentSetting<TValueType> : Setting<TValueType>
    {
        public ComponentSetting(string id, string name, string category, ISettingChangeHandler changeHandler,
             SettingKind kind, SettingKind primaryKind, TValueType defaultValue, string description) :
            base(id, name, category, changeHandler, kind, primaryKind, defaultValue, description)
        {
            // Mirror of the non-component check: a mask without the Component bit throws, and
            // primaryKind is not checked.
            if ((kind & SettingKind.Component) == 0)
            {
                throw new System.Exception("Project setting must be of SettingKind.Project");
            }
        }

        public override System.Type ValueType
        {
            get
            {
                return typeof(TValueType);
            }
        }
    }

    [System.Serializable]
    public class ComponentTaskSetting<TValueType> : ComponentSetting<TValueType>
    {
        /// <summary>
        /// Takes no change handler and passes null to the base.
        /// </summary>
        public ComponentTaskSetting(string id, string name, string category,
             SettingKind kind, SettingKind primaryKind, TValueType defaultValue, string description) :
            base(id, name, category, null, kind, primaryKind, defaultValue, description)
        {
            if ((kind & SettingKind.Component) == 0)
            {
                throw new System.Exception("Project setting must be of SettingKind.Project");
            }

            // The kind must carry both bits: Component|Task passes, while Component alone throws
            // here.
            if ((kind & SettingKind.Task) == 0)
            {
                throw new System.Exception("Project task setting must be of SettingKind.Task");
            }
        }
    }
}
