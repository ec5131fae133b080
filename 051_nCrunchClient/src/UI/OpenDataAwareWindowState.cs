/*
 * Serializable record of an open window, identified only by its WindowId string.
 */
using System;

namespace nCrunch.Client.UI
{
    [Serializable]
    public class OpenDataAwareWindowState
    {
        public OpenDataAwareWindowState(string windowId)
        {
            WindowId = windowId;
        }

        public string WindowId { get; private set; }
    }
}
