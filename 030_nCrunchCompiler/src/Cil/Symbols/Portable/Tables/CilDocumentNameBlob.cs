/*
 * Rebuilds a document path from a portable name blob. The blob holds a compressed byte length, a
 * separator byte, then compressed blob indices of the parts; each part is a length-prefixed
 * string, and the parts are joined by the separator.
 */
using System.Text;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Portable.Tables
{
    public struct CilDocumentNameBlob
    {
        private readonly CilAddress _address;
        private readonly CilHeapContainer _module;

        public CilDocumentNameBlob(CilAddress address, CilHeapContainer module)
        {
            _address = address;
            _module = module;
        }

        public FilePath ToFilePath()
        {
            var result = ToString();

            if (!FilePath.IsValidAbsolutePath(result))
                return null;
            
            return FilePath.FromPrecheckedAbsolutePath(result);
        }

        public override string ToString()
        {
            var address = _address;
            var byteLength = address.ReadCompressedUInt32AndAdvance();
            var until = address.Offset + byteLength;

            var sb = new StringBuilder(259);
            // The separator is a single byte, cast to char when appended.
            var separator = address.ReadByte();
            address.Advance(1);

            while (address.Offset < until)
            {
                var partBlobAddress = _module.ReadBlobAsAddress(address.ReadCompressedUInt32AndAdvance());
                var part = new CilLengthPrefixedString(partBlobAddress).ToString();
                sb.Append(part);

                // The separator goes between parts only, so separator '/' with parts "src" and
                // "a.cs" gives "src/a.cs".
                if (address.Offset >= until)
                    break;

                sb.Append((char)separator);
            }
            
            return sb.ToString();
        }
    }
}
