/*
 * Reads and builds user strings stored as a compressed byte-size prefix followed by UTF-16 code
 * units. Size checks clear the low bit of the size before halving it, so an odd trailing byte
 * never counts as a character. GetHashCode throws, so these values can't serve as hash keys.
 */
using System;
using System.Text;

namespace nCrunch.Compiler.Cil.Utility
{
    public partial struct CilUserString
    {
        private readonly CilAddress _address;

        public CilUserString(CilAddress address)
        {
            _address = address;
        }

        public CilUserString(string str)
        {
            var length = str.Length*2;
            var data = new byte[length + 4];
            Encoding.Unicode.GetBytes(str, 0, str.Length, data, 4);
            _address = new CilAddress(data, 0);
            // Reserves four bytes ahead of the text and writes the byte length there in its widest
            // compressed form.
            _address.WriteCompressedUInt32AtMaxSize((uint) length);
        }

        public override int GetHashCode()
        {
            throw new NotSupportedException();
        }

        public uint Length
        {
            get
            {
                uint _;
                // Example: a size of 11 is cut to 10, giving 5 characters.
                return (uint)(_address.ReadBlobSize(out _) & 0xFFFFFFFFFFFFFFFEul)/2;
            }
        }

        /// <summary>
        /// True when the string has at least four characters, the second is ':' and the third is
        /// '/' or '\', comparing only the first byte of each character; e.g. C:\x.
        /// </summary>
        public bool CheckIsFilePath()
        {
            uint sizeOfString;
            if ((_address.ReadBlobSize(out sizeOfString) & 0xFFFFFFFFFFFFFFFEl) < 8)
                return false;

            if (_address.RawData[_address.Offset + sizeOfString + 2] != ':')
                return false;

            switch (_address.RawData[_address.Offset + sizeOfString + 4])
            {
                case (byte) '/':
                case (byte) '\\':
                    return true;
            }

            return false;
        }

        public override string ToString()
        {
            uint _;
            var length = _address.ReadBlobSize(out _) & ~1l;

            if (length < 1)
                return string.Empty;

            var stringAddress = _address + _;
            var data = new char[length/2];

            var c = 0;
            do
            {
                data[c] = (char) stringAddress.ReadUInt16();
                c++;
                stringAddress += 2;
            } while (c < length/2);
            return new string(data);
        }
    }
}
