/*
 * Implements the thread affinity interface with methods that do nothing, so callers can hold it
 * wherever an affinitiser is expected.
 */
using nCrunch.Common.Threading;

namespace nCrunch.Core.Threading
{
    public class NullThreadAffinitiser : IThreadAffinitiser
    {
        public void MarkUIThread()
        {
        }

        public void ApplyProcessorAffinityToAllThreads()
        {
        }

        public void AssignNCrunchAffinityToCurrentThread()
        {
        }

        public void RestoreNormalAffinityToCurrentThread()
        {
        }
    }
}
