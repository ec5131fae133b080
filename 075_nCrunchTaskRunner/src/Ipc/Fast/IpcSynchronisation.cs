using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace nCrunch.TaskRunner.Ipc.Fast
{
    /// <summary>
    /// Events are named by the map name in the Global namespace, so both processes open the same
    /// kernel objects.
    /// </summary>
    class IpcSynchronisation
    {
        public static IpcEvent GetReaderInitWaitHandle(string mapName)
        {
            return openOrCreateEventWaitHandle("Global\\FileOpen_" + mapName, false, EventResetMode.ManualReset);
        }

        public static IpcEvent GetDataAvailableWaitHandle(string mapName)
        {
            return openOrCreateEventWaitHandle("Global\\DataAvailable_" + mapName, false, EventResetMode.ManualReset);
        }

        public static IpcEvent GetAllDataReadWaitHandle(string mapName)
        {
            // This event starts signalled, so the first write does not wait for a reader.
            return openOrCreateEventWaitHandle("Global\\AllDataRead_" + mapName, true, EventResetMode.ManualReset);
        }

        public static IpcEvent GetConnectionClosedWaitHandle(string mapName)
        {
            return openOrCreateEventWaitHandle("Global\\ConnectionClosed_" + mapName, false, EventResetMode.ManualReset);
        }

        private static IpcEvent openOrCreateEventWaitHandle(string name, bool initialState, EventResetMode mode)
        {
            // When the event already exists, the initial state passed here has no effect. Named
            // kernel events are not shared between processes on Mono/Linux: see IpcEvent.
            return new IpcEvent(name, initialState);
        }
    }
}
