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
        /// Field offsets mirror the native layout Windows fills in, so the union members at 20 must
        /// keep sharing storage and AllocationTag must stay at 24.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct SYSTEM_CPU_SET_INFORMATION
        {
            [StructLayout(LayoutKind.Explicit)]
            public struct CPU_SET
            {
                public struct FlagsStruct
                {
                    private byte bits;
                    public byte Parked { get { return (byte)(bits & 1); } set { bits = (byte)((bits & ~1) | (value & 1)); } }
                    public byte Allocated { get { return (byte)((bits >> 1) & 1); } set { bits = (byte)((bits & ~2) | ((value & 1) << 1)); } }
                    public byte AllocatedToTargetProcess { get { return (byte)((bits >> 2) & 1); } set { bits = (byte)((bits & ~4) | ((value & 1) << 2)); } }
                    public byte RealTime { get { return (byte)((bits >> 3) & 1); } set { bits = (byte)((bits & ~8) | ((value & 1) << 3)); } }
                    public byte ReservedFlags { get { return (byte)(bits >> 4); } set { bits = (byte)((bits & 0x0F) | ((value & 0x0F) << 4)); } }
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
                /// while Flags exposes them through named members.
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
            [FieldOffset(20)] public uint Reserved;
            [FieldOffset(20)] public byte SchedulingClass;
            [FieldOffset(24)] public ulong AllocationTag;
        }
    }
}
