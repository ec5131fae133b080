/*
 * Abstracts CPU affinity control. It sets affinity masks for a process, for one thread, or for
 * every thread of a process within a processor group, and it queries current IDs, handles and
 * processor counts.
 */
namespace nCrunch.TestRuntime.DotNetCore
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
