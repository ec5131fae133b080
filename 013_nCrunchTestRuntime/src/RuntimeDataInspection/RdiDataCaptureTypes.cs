/*
 * Defines the capture strategies, setting values and fixed-layout table entries that runtime data
 * inspection uses to decide how a value is captured and to track limits per scope and per data
 * point. The structs marked with Pack = 1 are laid out field by field with no padding, so their
 * byte layout is exact. A capturer writes a record by calling the allocator delegate it is given,
 * passing the byte size it needs and the capture context.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using nCrunch.TestRuntime.Filesystem;
using nCrunch.TestRuntime.RuntimeDataInspection.Records;

namespace nCrunch.TestRuntime.RuntimeDataInspection
{
    public enum RdiTypeHandlingStrategy : byte
    {
        UseTypeName = 0,
        UseTypeNameAndWarnAboutToStringSideEffects = 1,
        CallToString = 2
    }

    public interface IRdiTypeHandlingStrategyProvider
    {
        int GetDictionarySizeInMemory();
        unsafe RdiTypeHandlingStrategyDictionary MapToDictionaryInMemory(byte* memoryPosition);
    }

    /// <summary>
    /// Receives the number of bytes a record needs together with the current capture context, and
    /// returns the allocation that the capturer then writes into.
    /// </summary>
    public delegate RdiDataCaptureAllocationRecord RdiDataCaptureRecordAllocator(uint dataSize, RdiDataCaptureContext captureContext);

    public interface IRdiDataCapturer
    {
        AllocatedRecord WriteRecordToRdiLog(object objectToCapture, RdiDataCaptureRecordAllocator recordAllocator, RdiDataCaptureContext captureContext);
    }

    public enum RdiSettingSpecifier : byte
    {
        None = 0,
        ConfigSetting = 1,
        TestAttribute = 2,
        InlineComment = 3
    }

    /// <summary>
    /// Pairs a setting with the source that specified it. A zeroed instance has SpecifiedBy = None
    /// (0).
    /// </summary>
    public struct RdiSettingValue<TSettingType>
    {
        public TSettingType Value;
        public RdiSettingSpecifier SpecifiedBy;
    }

    [RuntimeSerializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [DebuggerStepThrough]
    public struct RdiComponentElementCount
    {
        public Int32 ComponentMappingId;
        public Int32 ScopeCount;
        public Int32 DataPointCount;
        public Int32 CoverageMarkerCount;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [DebuggerStepThrough]
    public struct RdiDataPointTableEntry
    {
        public UInt32 OuterScopeTransientId;
        public UInt32 StringLengthLimit;
        public RdiSettingSpecifier StringLengthLimitSpecifiedBy;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [DebuggerStepThrough]
    public struct RdiScopeTableEntry
    {
        public UInt32 FrameCount;
        public RdiFilePointer LastEnteredFrame;
        public RdiFilePointer LastExitedFrame;

        public UInt32 TotalBytesAllocated;
        public UInt32 DataBytesAllocated;
        public UInt32 IndexBytesAllocated;
        public UInt32 DataLimit;
        public Boolean EnableRdi;

        public RdiSettingSpecifier DataLimitSpecifiedBy;
        /// <summary>
        /// Volatile, so each read fetches the current value rather than a cached one, and a change
        /// written on one thread is seen by reads on other threads.
        /// </summary>
        public volatile RdiDataLimitExceededType DataLimitExceededType;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [DebuggerStepThrough]
    public struct RdiRollingFileSetState
    {
        public RdiFilePointer WritePosition;
        public UInt32 BaseFileMaxSize;
    }
}
