/*
 * Empty entry points that match the calls RDI instrumentation emits, so instrumented code runs
 * against this runtime with nothing logged. Scope and state machine entries hand back frame index
 * 0, and the caller passes it into the matching inner entry, exit, completion and resume calls.
 * The value methods come in pairs: a void one, and a WithReturn one that gives its argument back
 * unchanged, so the instrumented code continues with the same value it passed in.
 */
using System.Diagnostics;

namespace nCrunch.TestRuntime.RuntimeDataInspection
{
    /// <summary>
    /// The calls that RDI instrumentation puts into code built against this runtime. The
    /// instrumentation looks every one of them up by name, so all must exist with the argument
    /// lists it pushes. This runtime has no RDI session to write to (sessions are run by
    /// nCrunch.TestRuntime.DotNetCore), so nothing is recorded: scope entries get frame index 0
    /// and the WithReturn variants hand their value straight back.
    /// </summary>
    [DebuggerStepThrough]
    public static class RdiEventListener
    {
        /// <summary>
        /// frameStartInLog is neither read nor written, so the caller's variable keeps whatever it
        /// held before the call.
        /// </summary>
        public static uint NCrunchLogOuterScopeEntry(int componentMappingId, uint scopeTransientId, ref long frameStartInLog)
        {
            // No frame is allocated, and 0 is returned as the frame index.
            return 0;
        }

        /// <summary>
        /// Inner scopes record nothing either, so the parent frame index is ignored and the inner
        /// frame is also 0.
        /// </summary>
        public static uint NCrunchLogInnerScopeEntry(int componentMappingId, uint scopeTransientId, uint outerScopeTransientId, uint parentScopeFrameIndex)
        {
            return 0;
        }

        public static void NCrunchLogOuterScopeExit(int componentMappingId, uint scopeTransientId, uint scopeFrameIndex, long frameStartInLog)
        {
        }

        /// <summary>
        /// Instrumented code reads one entry per scope from both arrays, so they are always sized.
        /// </summary>
        public static uint[] NCrunchLogStateMachineEntry(object stateMachine, int componentMappingId, uint scopeTransientId, ref long[] frameStartInLogByScope, uint scopeCount)
        {
            // Assigning through ref replaces the caller's array rather than filling it. With
            // scopeCount 3 the caller gets three zero start positions and three zero frame
            // indexes; with 0 it gets two empty arrays.
            frameStartInLogByScope = new long[scopeCount];
            return new uint[scopeCount];
        }

        /// <summary>
        /// Behaves the same as NCrunchLogInnerScopeEntry and ignores the state machine object.
        /// </summary>
        public static uint NCrunchLogStateMachineInnerScopeEntry(object stateMachine, int componentMappingId, uint scopeTransientId, uint outerScopeTransientId, uint parentScopeFrameIndex)
        {
            return 0;
        }

        /// <summary>
        /// Exit and completion keep no state, so calling them for a state machine that was never
        /// entered also does nothing.
        /// </summary>
        public static void NCrunchLogStateMachineExit(object stateMachine, int componentMappingId, uint outerScopeTransientId, uint outerScopeFrameIndex)
        {
        }

        public static void NCrunchLogStateMachineCompletion(object stateMachine, int componentMappingId, uint outerScopeTransientId, uint outerScopeFrameIndex, long outerFrameStartInLog)
        {
        }

        /// <summary>
        /// Returns 0 as the pause position, and nothing is remembered between this call and
        /// NCrunchLogRuntimeAsyncResume.
        /// </summary>
        public static long NCrunchLogRuntimeAsyncPause(int componentMappingId, uint outerScopeTransientId, uint outerScopeFrameIndex)
        {
            return 0;
        }

        /// <summary>
        /// pausePosition is ignored, so any value is accepted, including the 0 from the pause call.
        /// </summary>
        public static void NCrunchLogRuntimeAsyncResume(int componentMappingId, uint outerScopeTransientId, uint outerScopeFrameIndex, long pausePosition)
        {
        }

        public static void NCrunchLogDiagnostic(int componentMappingId, uint scopeTransientId, uint scopeFrameIndex, uint diagnosticValue)
        {
        }

        /// <summary>
        /// Method call data points are dropped like the value ones below, and dataPointTransientId
        /// is not checked against anything.
        /// </summary>
        public static void NCrunchLogMethodCall(int componentMappingId, uint dataPointTransientId, uint scopeFrameIndex)
        {
        }

        /// <summary>
        /// executionTime and coverageMarkerIndex are accepted and discarded, so no coverage is
        /// counted through this call.
        /// </summary>
        public static void LogControlFlowLine(uint executionTime, int coverageMarkerIndex, int componentMappingId, uint outerScopeTransientId, uint scopeTransientId)
        {
        }

        public static void NCrunchLogBoolean(bool value, int componentMappingId, uint dataPointTransientId)
        {
        }

        /// <summary>
        /// Each WithReturn variant returns its first argument unchanged and does no conversion, so
        /// true comes back as true.
        /// </summary>
        public static bool NCrunchLogWithReturnBoolean(bool value, int componentMappingId, uint dataPointTransientId)
        {
            return value;
        }

        public static void NCrunchLogSByte(sbyte value, int componentMappingId, uint dataPointTransientId)
        {
        }

        public static sbyte NCrunchLogWithReturnSByte(sbyte value, int componentMappingId, uint dataPointTransientId)
        {
            return value;
        }

        public static void NCrunchLogByte(byte value, int componentMappingId, uint dataPointTransientId)
        {
        }

        public static byte NCrunchLogWithReturnByte(byte value, int componentMappingId, uint dataPointTransientId)
        {
            return value;
        }

        public static void NCrunchLogShort(short value, int componentMappingId, uint dataPointTransientId)
        {
        }

        public static short NCrunchLogWithReturnShort(short value, int componentMappingId, uint dataPointTransientId)
        {
            return value;
        }

        public static void NCrunchLogUShort(ushort value, int componentMappingId, uint dataPointTransientId)
        {
        }

        public static ushort NCrunchLogWithReturnUShort(ushort value, int componentMappingId, uint dataPointTransientId)
        {
            return value;
        }

        public static void NCrunchLogInt(int value, int componentMappingId, uint dataPointTransientId)
        {
        }

        public static int NCrunchLogWithReturnInt(int value, int componentMappingId, uint dataPointTransientId)
        {
            return value;
        }

        public static void NCrunchLogUInt(uint value, int componentMappingId, uint dataPointTransientId)
        {
        }

        public static uint NCrunchLogWithReturnUInt(uint value, int componentMappingId, uint dataPointTransientId)
        {
            return value;
        }

        public static void NCrunchLogLong(long value, int componentMappingId, uint dataPointTransientId)
        {
        }

        public static long NCrunchLogWithReturnLong(long value, int componentMappingId, uint dataPointTransientId)
        {
            return value;
        }

        public static void NCrunchLogULong(ulong value, int componentMappingId, uint dataPointTransientId)
        {
        }

        public static ulong NCrunchLogWithReturnULong(ulong value, int componentMappingId, uint dataPointTransientId)
        {
            return value;
        }

        public static void NCrunchLogFloat(float value, int componentMappingId, uint dataPointTransientId)
        {
        }

        /// <summary>
        /// NaN and infinities pass through untouched, since nothing compares or formats the value.
        /// </summary>
        public static float NCrunchLogWithReturnFloat(float value, int componentMappingId, uint dataPointTransientId)
        {
            return value;
        }

        public static void NCrunchLogDouble(double value, int componentMappingId, uint dataPointTransientId)
        {
        }

        public static double NCrunchLogWithReturnDouble(double value, int componentMappingId, uint dataPointTransientId)
        {
            return value;
        }

        public static void NCrunchLogChar(char value, int componentMappingId, uint dataPointTransientId)
        {
        }

        public static char NCrunchLogWithReturnChar(char value, int componentMappingId, uint dataPointTransientId)
        {
            return value;
        }

        /// <summary>
        /// Nothing reads value, so neither a null nor a long string is checked or copied.
        /// </summary>
        public static void NCrunchLogString(string value, int componentMappingId, uint dataPointTransientId)
        {
        }

        /// <summary>
        /// A null string comes back as null, since nothing dereferences it.
        /// </summary>
        public static string NCrunchLogWithReturnString(string value, int componentMappingId, uint dataPointTransientId)
        {
            return value;
        }

        public static void NCrunchLogObject(object value, int componentMappingId, uint dataPointTransientId)
        {
        }

        /// <summary>
        /// The same reference is returned, so a boxed value type comes back as the same box.
        /// </summary>
        public static object NCrunchLogWithReturnObject(object value, int componentMappingId, uint dataPointTransientId)
        {
            return value;
        }

        /// <summary>
        /// rdiDataTypeHandlerId is accepted and ignored, like every other argument here.
        /// </summary>
        public static void NCrunchLogCustom(object value, int componentMappingId, uint dataPointTransientId, ulong rdiDataTypeHandlerId)
        {
        }

        /// <summary>
        /// Returns the object it was given, whatever handler id is passed.
        /// </summary>
        public static object NCrunchLogWithReturnCustom(object value, int componentMappingId, uint dataPointTransientId, ulong rdiDataTypeHandlerId)
        {
            return value;
        }
    }
}
