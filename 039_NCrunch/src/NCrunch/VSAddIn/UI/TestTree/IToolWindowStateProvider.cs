/*
 * Contract for saving and restoring tool window user settings as string key-value pairs.
 */
using System.Collections.Generic;

namespace nCrunch.VSAddIn.UI.TestTree
{
    public interface IToolWindowStateProvider
    {
        void SetUserSettings(IDictionary<string, string> allSettings);
        IDictionary<string, string> GetUserSettings();
    }
}
