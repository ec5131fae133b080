using System;
using System.Runtime.InteropServices;

namespace nCrunch.Core.Threading
{
    public class CPUSetHelper
    {
        public enum CPU_SET_INFORMATION_TYPE : uint
        {
            CpuSetInformation = 1
        }

        /// <summary>
        /// Field offsets mirror the native layout Windows fills in, so the union members at 24 must
        /// keep sharing storage and AllocationTag must stay at 28.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct SYSTEM_CPU_SET_INFORMATION
        {
            [StructLayout(LayoutKind.Explicit)]
            public struct CPU_SET
            {
                public struct FlagsStruct
                {
                    public byte Parked;
                    public byte Allocated;
                    public byte AllocatedToTargetProcess;
                    public byte RealTime;
                    public byte ReservedFlags;
                }

                [FieldOffset(0)] public uint Id;
                [FieldOffset(4)] public ushort Group;
                [FieldOffset(6)] public byte LogicalProcessorIndex;
                [FieldOffset(7)] public byte CoreIndex;
                [FieldOffset(8)] public byte LastLevelCacheIndex;
                [FieldOffset(9)] public byte NumaNodeIndex;
                [FieldOffset(10)] public byte EfficiencyClass;
                /// <summary>
                /// AllFlags and Flags overlay byte 11, so AllFlags reads the flag bits as one byte
                /// while Flags exposes them through named fields.
                /// </summary>
                [FieldOffset(11)] public byte AllFlags;
                [FieldOffset(11)] public FlagsStruct Flags;
            }

            [FieldOffset(0)] public uint Size;
            [FieldOffset(4)] public CPU_SET_INFORMATION_TYPE Type;
            /// <summary>
            /// The nested set record starts at byte 8, right after Size and Type.
            /// </summary>
            [FieldOffset(8)] public CPU_SET CpuSet;
            [FieldOffset(24)] public uint Reserved;
            [FieldOffset(24)] public byte SchedulingClass;
            [FieldOffset(28)] public ulong AllocationTag;
        }
    }
}
