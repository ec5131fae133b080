/*
 * When the system is disabled, terminates only the tracked processes whose CanTerminate is true,
 * under the base class lock. The values are copied before the loop.
 */
using System.Linq;
using nCrunch.Core.Events;

namespace nCrunch.Core.ProcessManagement.Rider
{
    public class RiderExternalProcessManager : ExternalProcessManager
    {
        protected override void systemDisabled(SystemDisabledEvent e)
        {
            lock (_lockHandle)
            {
                foreach (var process in _externalProcessesById.Values.ToArray())
                {
                    if (process.CanTerminate)
                        TerminateProcess(process);
                }
            }
        }
    }
}
