/*
 * Declares a contract for reading process, thread and processor-group identities and counts, and
 * for pinning a process, a thread or all of a process's threads to processors through a 64-bit
 * affinity mask.
 */
namespace nCrunch.TestRuntime
{
    public interface ICpuAffinityApi
    {
        bool ThreadAffinityControlRequired { get; }
        void SetAffinityForAllThreadsInProcess(uint processId, ushort processorGroup, ulong affinityMask);
        void SetThreadAffinity(uint threadId, ushort processorGroup, ulong affinityMask);
        void SetProcessAffinity(nint processHandle, ulong affinityMask);
        uint DoGetCurrentThreadId();
        ushort DoGetActiveProcessorGroupCount();
        uint DoGetActiveProcessorCount(ushort groupNumber);
        nint GetCurrentProcessHandle();
        uint DoGetCurrentProcessId();
        ushort GetThreadProcessorGroup(uint win32ThreadId);
    }
}
