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
        public static EventWaitHandle GetReaderInitWaitHandle(string mapName)
        {
            return openOrCreateEventWaitHandle("Global\\FileOpen_" + mapName, false, EventResetMode.ManualReset);
        }

        public static EventWaitHandle GetDataAvailableWaitHandle(string mapName)
        {
            return openOrCreateEventWaitHandle("Global\\DataAvailable_" + mapName, false, EventResetMode.ManualReset);
        }

        public static EventWaitHandle GetAllDataReadWaitHandle(string mapName)
        {
            // This event starts signalled, so the first write does not wait for a reader.
            return openOrCreateEventWaitHandle("Global\\AllDataRead_" + mapName, true, EventResetMode.ManualReset);
        }

        public static EventWaitHandle GetConnectionClosedWaitHandle(string mapName)
        {
            return openOrCreateEventWaitHandle("Global\\ConnectionClosed_" + mapName, false, EventResetMode.ManualReset);
        }

        private static EventWaitHandle openOrCreateEventWaitHandle(string name, bool initialState, EventResetMode mode)
        {
            bool result;
            // The created-or-opened result is ignored. When the event already exists, the initial
            // state passed here has no effect.
            var eventWaitHandle = new EventWaitHandle(initialState, mode, name, out result);

            return eventWaitHandle;
        }
    }
}
