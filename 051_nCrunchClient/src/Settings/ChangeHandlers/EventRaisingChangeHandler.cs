/*
 * On any change, creates a fresh TEventType through its public parameterless constructor by
 * reflection and publishes it; a type without such a constructor makes Activator throw.
 */
namespace nCrunch.Client.Settings.ChangeHandlers;

using System;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;

public class EventRaisingChangeHandler<TEventType> : ISettingChangeHandler
    where TEventType : RoutedEvent
{
    public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
    {
        EventRouter.Publish((RoutedEvent)Activator.CreateInstance(typeof(TEventType)));
    }
}
