/*
 * Turns a change to the test task termination setting into a routed event that carries the new
 * value. newValue is cast to bool, so it must be a boxed boolean. A null value or any other type
 * throws at that cast before anything is published.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core.Settings;
using nCrunch.Common.Settings;

namespace nCrunch.Client.Settings.ChangeHandlers
{
    public class TestTaskTerminationSettingChangeHandler : ISettingChangeHandler
    {
        public void OnSettingValueChanged(Common.IO.FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
        {
            EventRouter.Publish(new TestTaskTerminationSettingChangedEvent((bool)newValue));
        }
    }

    /// <summary>
    /// Derives from RoutedEvent, unlike the SharedEvent-based events elsewhere in the client; its
    /// summary is the bool as text.
    /// </summary>
    public class TestTaskTerminationSettingChangedEvent : RoutedEvent
    {
        private bool _NewValue;

        public TestTaskTerminationSettingChangedEvent(bool newValue)
        {
            NewValue = newValue;
        }

        public bool NewValue
        {
            get { return _NewValue; }
            private set { _NewValue = value; }
        }

        protected override string GetEventSummary()
        {
            return NewValue.ToString();
        }
    }
}
