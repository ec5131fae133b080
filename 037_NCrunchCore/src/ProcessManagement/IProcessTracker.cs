/*
 * Accepts a System.Diagnostics.Process through its single TrackProcess method.
 */
using System.Diagnostics;

namespace nCrunch.Core.ProcessManagement
{
    public interface IProcessTracker
    {
        void TrackProcess(Process process);
    }
}
