/*
 * Setting-change handlers here ignore the old and new values and only publish a data-less event
 * through EventRouter. Alongside them are typed setting wrappers that read their values from the
 * SettingsEngine obtained via ServiceLocator. Component settings look up a value for a given
 * component name, while non-component settings look up a value without one. Each value comes back
 * as object and is cast to the declared type.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core.Events;
using nCrunch.Core.Processing;
using nCrunch.Core.Settings;

namespace nCrunch.Core.Settings
{
    public class ProcessPoolSizeChangeHandler : ISettingChangeHandler
    {
        public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
        {
            // The event carries no values, so subscribers learn only that a change happened.
            EventRouter.Publish(new ProcessPoolSizeChangedEvent());
        }
    }

    public class CheckProcessingQueueChangeHandler : ISettingChangeHandler
    {
        public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
        {
            EventRouter.Publish(new ProcessingQueueWorkStatusChangedEvent());
        }
    }

    public class ComponentSetting<TValueType> : Setting<TValueType>
    {
        public override System.Type ValueType
        {
            get { return typeof(TValueType); }
        }

        public TValueType Get(ComponentUniqueName applicableComponent)
        {
            return (TValueType) ServiceLocator.Get<SettingsEngine>().GetSettingValue(this, applicableComponent);
        }
    }

    public class NonComponentSetting<TValueType> : Setting<TValueType>
    {
        public override System.Type ValueType
        {
            get { return typeof (TValueType); }
        }

        public TValueType Get()
        {
            return (TValueType) ServiceLocator.Get<SettingsEngine>().GetSettingValue(this, true);
        }
    }

}
