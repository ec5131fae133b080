using System;
using System.Diagnostics;

namespace nCrunch.TestRuntime.DotNetCore
{
    /// <summary>
    /// Restricts the engine's threads and its satellite processes to the CPU cores given to them.
    /// Cores are numbered across all processor groups; one mask covers cores of one group only.
    /// </summary>
    public class CpuAffinityController
    {
        public static readonly string CpuCountEnvironmentVariableName = "NCrunch.LogicalProcessorCount";

        public static readonly CpuAffinityController Instance = new CpuAffinityController(new ManagedCpuAffinityApi());

        private ProcessorAffinityMask? _satelliteProcessMask;

        [ThreadStatic]
        private static bool _satelliteThreadAffinityAssigned;

        public CpuAffinityController(ICpuAffinityApi api)
        {
            Api = api;
        }

        public ICpuAffinityApi Api { get; }

        /// <summary>
        /// Lets satellite processes see the processor count of the engine, which a 32-bit process
        /// may not see for itself.
        /// </summary>
        public static void SetCpuCountEnvironmentVariable()
        {
            Environment.SetEnvironmentVariable(CpuCountEnvironmentVariableName, getLogicalProcessorCount(Instance.Api).ToString());
        }

        /// <summary>
        /// The pipe is named after the engine process, which satellites know from
        /// NCrunch.MasterProcessId.
        /// </summary>
        public static string GetAffinityDataPipeName()
        {
            var masterProcessId = Environment.GetEnvironmentVariable("NCrunch.MasterProcessId") ?? Win32.GetCurrentProcessId().ToString();
            return "CpuAffinity." + masterProcessId;
        }

        public ProcessorAffinityMask BuildAffinityMask(int[] cores)
        {
            if (cores == null || cores.Length == 0)
                throw new ArgumentException("At least one core is needed to build an affinity mask");

            var firstGroup = getProcessorGroup(cores[0], out _);
            ulong mask = 0;
            foreach (var core in cores)
            {
                int indexInGroup;
                if (getProcessorGroup(core, out indexInGroup) == firstGroup && indexInGroup < 64)
                    mask |= 1ul << indexInGroup;
            }

            return new ProcessorAffinityMask(firstGroup, mask);
        }

        /// <summary>
        /// Called in a satellite process before it does any work; null or no cores leaves the
        /// process as it is.
        /// </summary>
        public void SetCurrentSatelliteProcessCpuAffinity(int[] allowedCpuCoreIds)
        {
            if (allowedCpuCoreIds == null || allowedCpuCoreIds.Length == 0)
                return;

            var mask = BuildAffinityMask(allowedCpuCoreIds);
            _satelliteProcessMask = mask;
            SetProcessCpuAffinity(Api.GetCurrentProcessHandle(), Api.DoGetCurrentProcessId(), mask);
        }

        /// <summary>
        /// Instrumented code calls this on every thread it runs on. Threads only need their own
        /// assignment when the process mask cannot reach them, as on machines with several
        /// processor groups.
        /// </summary>
        public void EnsureSatelliteThreadCpuAffinityIsAssigned()
        {
            if (_satelliteThreadAffinityAssigned || !_satelliteProcessMask.HasValue || !Api.ThreadAffinityControlRequired)
                return;

            _satelliteThreadAffinityAssigned = true;
            SetThreadAffinity(Api.DoGetCurrentThreadId(), _satelliteProcessMask.Value);
        }

        /// <summary>
        /// Applied to every thread of the process, which also covers threads outside the process's
        /// own processor group.
        /// </summary>
        public void SetProcessCpuAffinity(IntPtr processHandle, uint processId, ProcessorAffinityMask mask)
        {
            Api.SetAffinityForAllThreadsInProcess(processId, mask.ProcessorGroup, mask.Mask);
        }

        public void SetProcessCpuAffinity(IntPtr processHandle, uint processId, int[] cores)
        {
            SetProcessCpuAffinity(processHandle, processId, BuildAffinityMask(cores));
        }

        public void SetThreadAffinity(uint threadId, ProcessorAffinityMask mask)
        {
            Api.SetThreadAffinity(threadId, mask.ProcessorGroup, mask.Mask);
        }

        public void SetCurrentThreadAffinity(ProcessorAffinityMask mask)
        {
            SetThreadAffinity(Api.DoGetCurrentThreadId(), mask);
        }

        /// <summary>
        /// Gives the current thread every processor of its group again.
        /// </summary>
        public void RestoreCurrentThreadCpuAffinity()
        {
            var threadId = Api.DoGetCurrentThreadId();
            var group = Api.GetThreadProcessorGroup(threadId);
            var processorCount = Api.DoGetActiveProcessorCount(group);
            var mask = processorCount >= 64 ? ulong.MaxValue : (1ul << (int) processorCount) - 1;
            Api.SetThreadAffinity(threadId, group, mask);
        }

        private ushort getProcessorGroup(int core, out int indexInGroup)
        {
            var groupCount = Api.DoGetActiveProcessorGroupCount();
            indexInGroup = core;
            for (ushort group = 0; group < groupCount; group++)
            {
                var processorCount = (int) Api.DoGetActiveProcessorCount(group);
                if (indexInGroup < processorCount)
                    return group;
                indexInGroup -= processorCount;
            }

            throw new ArgumentException("CPU core " + core + " does not exist on this machine");
        }

        private static int getLogicalProcessorCount(ICpuAffinityApi api)
        {
            var count = 0;
            var groupCount = api.DoGetActiveProcessorGroupCount();
            for (ushort group = 0; group < groupCount; group++)
                count += (int) api.DoGetActiveProcessorCount(group);
            return count;
        }
    }

    /// <summary>
    /// A set of processors within one processor group.
    /// </summary>
    [Serializable]
    public struct ProcessorAffinityMask
    {
        public readonly ushort ProcessorGroup;
        public readonly ulong Mask;

        public ProcessorAffinityMask(ushort processorGroup, ulong mask)
        {
            ProcessorGroup = processorGroup;
            Mask = mask;
        }

        public string Describe()
        {
            return "group " + ProcessorGroup + " mask 0x" + Mask.ToString("X");
        }
    }

    /// <summary>
    /// A request to the engine to apply affinity on a process's behalf. A negative ThreadId means
    /// the whole process. Sent as 18 bytes: process id, thread id, group, mask.
    /// </summary>
    public class AffinityDataPipeMessage
    {
        public AffinityDataPipeMessage(int processId, int threadId, ProcessorAffinityMask affinityMask)
        {
            ProcessId = processId;
            ThreadId = threadId;
            AffinityMask = affinityMask;
        }

        public int ProcessId { get; }
        public int ThreadId { get; }
        public ProcessorAffinityMask AffinityMask { get; }

        public byte[] ToBytes()
        {
            var bytes = new byte[18];
            BitConverter.GetBytes(ProcessId).CopyTo(bytes, 0);
            BitConverter.GetBytes(ThreadId).CopyTo(bytes, 4);
            BitConverter.GetBytes(AffinityMask.ProcessorGroup).CopyTo(bytes, 8);
            BitConverter.GetBytes(AffinityMask.Mask).CopyTo(bytes, 10);
            return bytes;
        }

        public static AffinityDataPipeMessage FromBytes(byte[] bytes)
        {
            return new AffinityDataPipeMessage(BitConverter.ToInt32(bytes, 0), BitConverter.ToInt32(bytes, 4),
                new ProcessorAffinityMask(BitConverter.ToUInt16(bytes, 8), BitConverter.ToUInt64(bytes, 10)));
        }
    }

    /// <summary>
    /// Affinity through the framework's process API, which sees a single processor group. The
    /// process mask then reaches every thread, so threads need no assignment of their own.
    /// </summary>
    public class ManagedCpuAffinityApi : ICpuAffinityApi
    {
        public bool ThreadAffinityControlRequired => false;

        public void SetAffinityForAllThreadsInProcess(uint processId, ushort processorGroup, ulong affinityMask)
        {
            Process.GetProcessById((int) processId).ProcessorAffinity = new IntPtr((long) affinityMask);
        }

        public void SetThreadAffinity(uint threadId, ushort processorGroup, ulong affinityMask)
        {
            foreach (ProcessThread thread in Process.GetCurrentProcess().Threads)
            {
                if (thread.Id == threadId)
                    thread.ProcessorAffinity = new IntPtr((long) affinityMask);
            }
        }

        public void SetProcessAffinity(nint processHandle, ulong affinityMask)
        {
            if (processHandle != GetCurrentProcessHandle())
                throw new NotSupportedException("Only the current process's affinity can be set through its handle");

            Process.GetCurrentProcess().ProcessorAffinity = new IntPtr((long) affinityMask);
        }

        public uint DoGetCurrentThreadId()
        {
            return (uint) AppDomain.GetCurrentThreadId();
        }

        public ushort DoGetActiveProcessorGroupCount()
        {
            return 1;
        }

        public uint DoGetActiveProcessorCount(ushort groupNumber)
        {
            return groupNumber == 0 ? (uint) Math.Min(Environment.ProcessorCount, 64) : 0;
        }

        public nint GetCurrentProcessHandle()
        {
            return Process.GetCurrentProcess().Handle;
        }

        public uint DoGetCurrentProcessId()
        {
            return Win32.GetCurrentProcessId();
        }

        public ushort GetThreadProcessorGroup(uint win32ThreadId)
        {
            return 0;
        }
    }
}
