/*
 * Static entry points that instrumented code calls to report line execution, per-line timings,
 * class construction and stack depth. Each coverage call first checks a lazily computed, cached
 * flag that says whether a recorder was already set or could be created from the host process id
 * variable, and then forwards to ExecutionDataRecorder. Line timing is relayed through the
 * caller's own variables: starting a line closes out the previous line's elapsed ticks and records
 * the new index and tick count, and ending a line resets the index to -1. Reset clears the cached
 * flag and the recorder so that the next call decides again.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace nCrunch.TestRuntime
{
    [DebuggerStepThrough]
    public class TestCoverageEventListener
    {
        /// <summary>
        /// May be assigned before the first coverage call, in which case tryInitialiseTracking uses
        /// it instead of creating a shared-memory recorder.
        /// </summary>
        public static volatile IExecutionDataRecorder ExecutionDataRecorder;

        private static readonly object _trackingLockHandle = new object();
        private static volatile bool _trackingInitialised;
        private static volatile bool _trackingActive;

        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORY_BASIC_INFORMATION
        {
            //The base address of the region of pages.
            public UIntPtr BaseAddress;

            //A pointer to the base address of a range of pages allocated by 
            //the VirtualAlloc function. The page pointed to by the 
            //BaseAddress member is contained within this allocation range.
            public UIntPtr AllocationBase;

            //The memory protection option when the region was initially 
            //allocated. This member can be one of the memory protection options
            // or 0 if the caller does not have access.
            public uint AllocationProtect;

            //The size of the region beginning at the base address in which all
            // pages have identical attributes, in bytes.
            public UIntPtr RegionSize;

            //The state of the pages in the region.
            public uint State;

            //The access protection of the pages in the region (see above).
            public uint Protect;

            //The type of pages in the region.
            public uint Type;
        }

        [DllImport("kernel32.dll")]
        private static extern int VirtualQuery(UIntPtr lpAddress,
            ref MEMORY_BASIC_INFORMATION lpBuffer,
            int dwLength);

        public static void Reset()
        {
            // _trackingActive is left unchanged because the next IsTrackingActive call recomputes
            // it.
            _trackingInitialised = false;
            ExecutionDataRecorder = null;
        }

        /// <summary>
        /// Double-checked locking: the volatile flag lets calls after initialisation return without
        /// taking the lock, and the second check stops two threads from both initialising.
        /// </summary>
        private static bool IsTrackingActive()
        {
            if (_trackingInitialised)
                return _trackingActive;

            lock (_trackingLockHandle)
            {
                if (_trackingInitialised)
                    return _trackingActive;

                _trackingActive = tryInitialiseTracking();
                // _trackingActive is written before _trackingInitialised, so a thread that sees
                // the initialised flag also sees the result.
                _trackingInitialised = true;
                return _trackingActive;
            }
        }

        private static bool tryInitialiseTracking()
        {
            if (ExecutionDataRecorder != null)
                return true;

            if (SharedMemoryExecutionDataRecorder.IsSupported())
            {
                ExecutionDataRecorder = new SharedMemoryExecutionDataRecorder();
                return true;
            }

            return false;
        }

        public static void NCrunchMarkCodeCoverage(int componentId, int coverageMarkerIndex)
        {
            if (!IsTrackingActive())
                return;

            ExecutionDataRecorder?.MarkExecutionOfLine(componentId, coverageMarkerIndex);
        }

        public static void NCrunchMarkTestLineStart(int componentId, int coverageMarkerIndex, ref int existingCoverageMarkerIndex, ref uint existingTickCount)
        {
            if (!IsTrackingActive())
                return;

            // A negative index means no line is in progress, so there is no elapsed time to
            // record.
            if (existingCoverageMarkerIndex >= 0)
            {
                var currentTickCount = Win32.GetTickCount();
                // Unsigned subtraction gives the correct elapsed ticks across a GetTickCount wrap:
                // a start of 4294967290 and a current count of 10 gives 16.
                ExecutionDataRecorder?.MarkTestLineExecutionTime(componentId, existingCoverageMarkerIndex, currentTickCount - existingTickCount);
            }

            // The caller's variables now describe the line just started, ready for the next start
            // or end call.
            existingCoverageMarkerIndex = coverageMarkerIndex;
            existingTickCount = Win32.GetTickCount();
        }

        /// <summary>
        /// existingTickCount is passed by value because it is only read here; resetting the index
        /// to -1 is what marks that no line is in progress.
        /// </summary>
        public static void NCrunchMarkTestLineEnd(int componentId, ref int existingCoverageMarkerIndex, uint existingTickCount)
        {
            if (!IsTrackingActive())
                return;

            if (existingCoverageMarkerIndex >= 0 )
            {
                var currentTickCount = Win32.GetTickCount();
                ExecutionDataRecorder?.MarkTestLineExecutionTime(componentId, existingCoverageMarkerIndex, currentTickCount - existingTickCount);
                existingCoverageMarkerIndex = -1;
            }
        }

        public static void NCrunchMarkTestLineStartWithControlFlow(int componentId, int coverageMarkerIndex, ref int existingCoverageMarkerIndex, ref uint existingTickCount, uint outerScopeTransientId, uint scopeTransientId, ref uint existingScopeTransientId)
        {
            if (!IsTrackingActive())
                return;

            if (existingCoverageMarkerIndex >= 0)
            {
                var executionTime = Win32.GetTickCount() - existingTickCount;
                ExecutionDataRecorder?.MarkTestLineExecutionTime(componentId, existingCoverageMarkerIndex, executionTime);
                // The finished line is also passed to the runtime data inspection listener with
                // its scope ids. The outer scope id comes from this call, and the line's own scope
                // id is the value saved when it started.
                RuntimeDataInspection.RdiEventListener.LogControlFlowLine(executionTime, existingCoverageMarkerIndex, componentId, outerScopeTransientId, existingScopeTransientId);
            }

            // The scope id is saved alongside the index so that the next call can log it with this
            // line's timing.
            existingScopeTransientId = scopeTransientId;
            existingCoverageMarkerIndex = coverageMarkerIndex;
            existingTickCount = Win32.GetTickCount();
        }

        public static void NCrunchMarkTestLineEndWithControlFlow(int componentId, ref int existingCoverageMarkerIndex, uint existingTickCount, uint outerScopeTransientId, uint existingScopeTransientId)
        {
            if (!IsTrackingActive())
                return;

            if (existingCoverageMarkerIndex >= 0)
            {
                var executionTime = Win32.GetTickCount() - existingTickCount;
                ExecutionDataRecorder?.MarkTestLineExecutionTime(componentId, existingCoverageMarkerIndex, executionTime);
                RuntimeDataInspection.RdiEventListener.LogControlFlowLine(executionTime, existingCoverageMarkerIndex, componentId, outerScopeTransientId, existingScopeTransientId);

                existingCoverageMarkerIndex = -1;
            }
        }

        public static void NCrunchMarkClassInstanceConstructed(int componentId, int classIndex)
        {
            if (!IsTrackingActive())
                return;

            ExecutionDataRecorder?.MarkCoverageOfClass(componentId, classIndex);
        }

        /// <summary>
        /// Throws StackOverflowDetectedException when fewer than 491520 bytes (20480 × 24) remain
        /// between the current stack position and the stack's allocation base. The address of a
        /// local approximates the stack pointer, and the base is looked up once per thread.
        /// </summary>
        public static unsafe void NCrunchEnsureStackSpaceExists()
        {
            var memoryBasicInfo = new MEMORY_BASIC_INFORMATION();
            var stackPointer = new UIntPtr(&memoryBasicInfo);

            // Mono on Unix has no kernel32 to ask for the stack's base: its own overflow check stands there.
            if (_baseOfStack == 0 && !_isMono)
            {
                VirtualQuery(stackPointer, ref memoryBasicInfo, sizeof (MEMORY_BASIC_INFORMATION));
                // The AllocationBase of the region holding a stack local is the lowest address of
                // the thread's stack reservation, which is where a downward-growing stack runs
                // out.
                _baseOfStack = ((UIntPtr)memoryBasicInfo.AllocationBase).ToUInt64();
            }

            // For example, a local at base + 400000 leaves 400000 bytes, which is below 491520, so
            // the exception is thrown. On Mono the base stays 0, so the check fires only for
            // addresses below 491520.
            if (stackPointer.ToUInt64() - _baseOfStack < 20480 * 24)
                throw new StackOverflowDetectedException("NCrunch has detected a stack overflow");
        }

        public static void NCrunchEnsureCpuAffinityAssigned()
        {
            CpuAffinityController.Instance.EnsureSatelliteThreadCpuAffinityIsAssigned();
        }

        /// <summary>
        /// Marked ThreadStatic because each thread has its own stack; a value of 0 means this
        /// thread's base has not been looked up yet.
        /// </summary>
        [ThreadStatic]
        private static ulong _baseOfStack;

        /// <summary>
        /// Computed once per process.
        /// </summary>
        private static readonly bool _isMono = Type.GetType("Mono.Runtime") != null;
    }
}
