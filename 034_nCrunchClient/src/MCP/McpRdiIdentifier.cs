/*
 * Converts frame and data-point identifiers to and from 16-character BASE64 strings over a 12-byte
 * little-endian layout, so tool callers can pass them back verbatim. Each Encode packs fields into
 * fixed byte ranges, and the matching Decode reads the same ranges back, so the offsets and widths
 * in each pair must stay in step.
 */
using System;
using nCrunch.Common;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.MCP
{
    public class McpRdiIdentifier
    {
        public static string Encode(RdiScopeFrameIdentifier identifier)
        {
            // A null frame identifier encodes to null, which the result types use to mean that no
            // navigation is available.
            if (identifier.IsNull()) { return null; }
            // Three 4-byte fields; the int mapping ID is written by its bit pattern and restored
            // by the cast in DecodeFrame.
            var bytes = new byte[12];
            write(bytes, 0, (uint)identifier.ComponentMappingId, 4);
            write(bytes, 4, identifier.ScopeTransientId, 4);
            write(bytes, 8, identifier.ScopeFrameIndex, 4);
            return Convert.ToBase64String(bytes);
        }

        public static string Encode(RdiDataPointDurableId identifier)
        {
            var bytes = new byte[12];
            write(bytes, 0, identifier.ScopeId.MethodId, 8);
            write(bytes, 8, identifier.ScopeId.InternalId, 2);
            write(bytes, 10, identifier.DataPointIndex, 2);
            return Convert.ToBase64String(bytes);
        }

        public static RdiScopeFrameIdentifier DecodeFrame(string value)
        {
            var bytes = decode(value, "scopeFrameId");
            var identifier = new RdiScopeFrameIdentifier((int)read(bytes, 0, 4), (uint)read(bytes, 4, 4), (uint)read(bytes, 8, 4));
            if (identifier.IsNull()) { throw new UserException("scopeFrameId must identify a nonempty RDI frame."); }
            return identifier;
        }

        public static RdiDataPointDurableId DecodeDataPoint(string value)
        {
            var bytes = decode(value, "dataPointId");
            return new RdiDataPointDurableId(new RdiScopeDurableId(read(bytes, 0, 8), (ushort)read(bytes, 8, 2)), (ushort)read(bytes, 10, 2));
        }

        private static byte[] decode(string value, string name)
        {
            // Twelve bytes always encode to exactly 16 BASE64 characters with no padding, so any
            // other length is rejected before decoding.
            if (value == null || value.Length != 16) { throw new UserException(name + " must be a BASE64 identifier returned by SelectRDIFrame."); }
            try
            {
                var bytes = Convert.FromBase64String(value);
                // Re-encoding the bytes must reproduce the input exactly. A malformed string falls
                // through to the same error as a wrong length.
                if (bytes.Length == 12 && Convert.ToBase64String(bytes) == value) { return bytes; }
            }
            catch (FormatException) {}
            throw new UserException(name + " must be a BASE64 identifier returned by SelectRDIFrame.");
        }

        private static void write(byte[] bytes, int offset, ulong value, int count)
        {
            // Writes the low count bytes, least significant first; any higher bits of value are
            // dropped.
            for (var i = 0; i < count; i++) { bytes[offset + i] = (byte)(value >> (i * 8)); }
        }

        private static ulong read(byte[] bytes, int offset, int count)
        {
            ulong value = 0;
            // Inverse of write: for example, bytes 01 02 read with count 2 give 0x0201.
            for (var i = 0; i < count; i++) { value |= (ulong)bytes[offset + i] << (i * 8); }
            return value;
        }
    }
}
