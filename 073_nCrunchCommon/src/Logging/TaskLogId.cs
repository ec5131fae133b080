/*
 * Holds a 16-byte task GUID as two 64-bit integers and can rebuild the GUID from them. The
 * all-zero value represents no task.
 */
using System;

namespace nCrunch.Common.Logging
{
    [Serializable]
    public struct TaskLogId
    {
        /// <summary>
        /// All-zero id; ToString gives an empty string for it.
        /// </summary>
        public static TaskLogId Empty = new TaskLogId(0, 0);

        public long A;
        public long B;

        public TaskLogId(string taskId)
            : this(new Guid(taskId))
        {
        }

        public TaskLogId(Guid taskId)
        {
            unchecked
            {
                var bytes = taskId.ToByteArray();

                // Packs GUID bytes 0–7 into A and 8–15 into B, with the lowest byte in the lowest
                // bits.
                A = (long)bytes[7] << 56 | (long)bytes[6] << 48 | (long)bytes[5] << 40 | (long)bytes[4] << 32 | (long)bytes[3] << 24 | (long)bytes[2] << 16 | (long)bytes[1] << 8 | bytes[0];
                B = (long)bytes[15] << 56 | (long)bytes[14] << 48 | (long)bytes[13] << 40 | (long)bytes[12] << 32 | (long)bytes[11] << 24 | (long)bytes[10] << 16 | (long)bytes[9] << 8 | bytes[8];
            }
        }

        public TaskLogId(long a, long b)
        {
            A = a;
            B = b;
        }

        /// <summary>
        /// Reverses the packing: the low 32 bits and the next two 16-bit parts of A become the
        /// first three GUID fields, and B supplies the last eight bytes from its low byte up, so a
        /// GUID survives the round trip.
        /// </summary>
        public Guid ToGuid() => new Guid((int)A, (short)(A >> 32), (short)(A >> 48), (byte)B, (byte)(B >> 8), (byte)(B >> 16), (byte)(B >> 24), (byte)(B >> 32), (byte)(B >> 40), (byte)(B >> 48), (byte)(B >> 56));

        public override string ToString()
        {
            if (A == 0 && B == 0)
            {
                return string.Empty;
            }

            return ToGuid().ToString();
        }

        /// <summary>
        /// The two hashes are combined with OR, so ids that differ only in set bits can collide.
        /// </summary>
        public override int GetHashCode() => A.GetHashCode() | B.GetHashCode();

        public override bool Equals(object obj)
        {
            if (!(obj is TaskLogId))
            {
                return false;
            }

            var typed = (TaskLogId)obj;

            return typed.A == A && typed.B == B;
        }

        public bool Equals(TaskLogId obj)
        {
            return obj.A == A && obj.B == B;
        }
    }
}
