/*
 * Refers to a run of bytes inside a larger byte array by address and byte length, without copying
 * the bytes. A length equal to _nullFlag marks a null string, which ToString turns into null,
 * while a zero length gives an empty string.
 */
using System.Text;
using nCrunch.Common;

namespace nCrunch.Compiler.Cil.Utility
{
    public partial struct CilString
    {
        public readonly CilAddress Address;
        public readonly uint LengthInBytes;

        private const uint _nullFlag = 0xFFFFFFFF;

        public CilString(CilAddress address, uint stringLengthInBytes)
        {
            Address = address;
            LengthInBytes = stringLengthInBytes;
        }

        public CilString(CilLengthPrefixedString lengthPrefixedString)
        {
            Address = lengthPrefixedString.Address;

            // A leading 0xFF byte marks a null string; otherwise the compressed length prefix is
            // skipped so Address points at the first character byte.
            if (Address.ReadByte() == 0xFF)
            {
                LengthInBytes = _nullFlag;
                return;
            }

            Address.AdvanceOverCompressedUInt32();
            LengthInBytes = lengthPrefixedString.LengthInBytes;
        }

        public ulong GetHash()
        {
            var hash = new FNV64(2166136261u);
            Hash(ref hash);
            return hash.Value;
        }

        public CilString(CilNullTerminatedString nullTerminatedString)
        {
            Address = nullTerminatedString.Address;
            LengthInBytes = nullTerminatedString.GetLengthInBytes();
        }

        public CilString(string str)
        {
            // Builds its own ASCII byte array, so the length is that array's size.
            Address = new CilAddress(Encoding.ASCII.GetBytes(str), 0);
            LengthInBytes = (uint) Address.RawData.Length;
        }

        public bool IsNull => LengthInBytes == _nullFlag;

        public static readonly CilString Empty = new CilString(new CilAddress(new byte[0], 0), 0);

        /// <summary>
        /// Reads the bytes as decimal digits from right to left; e.g. "305" gives 5 + 0*10 + 3*100
        /// = 305. Every byte is expected to be an ASCII digit.
        /// </summary>
        public uint ConvertToUInt()
        {
            uint returnValue = 0;

            var magnitude = 1u;
            var lastCharIndex = (int)LengthInBytes - 1;
            for (var c = lastCharIndex; c >= 0; c--)
            {
                var digit = (byte) (Address.RawData[Address.Offset + c] - '0');
                returnValue += magnitude*digit;
                magnitude *= 10;
            }

            return returnValue;
        }

        /// <summary>
        /// index and the result are both relative to the string start; returns -1 when b does not
        /// occur from index to the end.
        /// </summary>
        public int GetNextIndexOf(byte b, uint index)
        {
            index += Address.Offset;

            var end = Address.Offset + LengthInBytes;

            for (; index < end; index++)
            {
                if (Address.RawData[index] == b)
                    return (int) (index - Address.Offset);
            }

            return -1;
        }

        /// <summary>
        /// Scans backwards from index, inclusive, down to the first byte; e.g. in "a/b/c", starting
        /// from index 4 finds '/' at 3.
        /// </summary>
        public int GetPreviousIndexOf(byte b, uint index)
        {
            var i = (int) (Address.Offset + index);

            var start = Address.Offset;

            for (; i >= start; i--)
            {
                if (Address.RawData[i] == b)
                    return i - (int) start;
            }

            return -1;
        }

        public CilString Substring(uint start, uint length)
        {
            // The substring points into the same RawData at the shifted offset.
            var newAddress = new CilAddress(Address.RawData, Address.Offset + start);
            return new CilString(newAddress, length);
        }

        public override string ToString()
        {
            if (IsNull)
                return null;

            if (LengthInBytes == 0)
                return string.Empty;

            return Encoding.UTF8.GetString(Address.RawData, (int) Address.Offset, (int) LengthInBytes);
        }
    }
}
