/*
 * Reads and fingerprints a metadata constant held in the blob heap, given its element type and the
 * address of its blob. Hash feeds the element type byte and then the encoded value bytes into an
 * FNV64 hash, so a change in either type or bytes changes what gets hashed. ToString decodes the
 * same bytes into display text. Scalar values are read one byte past the blob address, while
 * strings are read from the blob start together with their size prefix. Unsupported element types
 * make both methods throw CilFormatException.
 */
using System;
using System.Text;
using nCrunch.Common;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Utility;
using CilElementType=nCrunch.Compiler.Cil.CecilCode.ElementType;

namespace nCrunch.Compiler.Cil.Tables
{
    public struct CilConstantValue
    {
        /// <summary>
        /// Element type code of the constant; it decides how many bytes Hash reads and how ToString
        /// decodes them.
        /// </summary>
        [NonSerialized] private readonly CilElementType _elementType;
        /// <summary>
        /// Start of the constant's blob, which points at its compressed size prefix and not at the
        /// value itself.
        /// </summary>
        [NonSerialized] private readonly CilAddress _blobAddress;

        public CilConstantValue(CilElementType elementType, CilAddress blobAddress)
        {
            _elementType = elementType;
            _blobAddress = blobAddress;
        }

        public void Hash(ref FNV64 hash)
        {
            // Skips the size prefix. A compressed size fits in one byte for blobs up to 127 bytes,
            // which covers every fixed-size case below.
            var dataAddress = _blobAddress + 1;

            hash.AddToHash((byte) _elementType);

            switch(_elementType)
            {
                case CilElementType.Boolean:
                case CilElementType.I1:
                case CilElementType.U1:
                    dataAddress.Hash(ref hash, 1);
                    break;

                case CilElementType.Char:
                case CilElementType.I2:
                case CilElementType.U2:
                    dataAddress.Hash(ref hash, 2);
                    break;

                case CilElementType.I4:
                case CilElementType.U4:
                case CilElementType.R4:
                    dataAddress.Hash(ref hash, 4);
                    break;

                case CilElementType.I8:
                case CilElementType.U8:
                case CilElementType.R8:
                    dataAddress.Hash(ref hash, 8);
                    break;

                case CilElementType.String:
                    uint dataLength;
                    // ReadBlobSize returns how many bytes the compressed size takes and outputs
                    // the payload length, so the whole blob is hashed, prefix included. For
                    // example, three UTF-16 characters give 6 data bytes plus a 1-byte prefix, so
                    // 7 bytes are hashed.
                    var dataLengthNumSize = _blobAddress.ReadBlobSize(out dataLength);
                    _blobAddress.Hash(ref hash, (int)(dataLengthNumSize + dataLength));
                    break;

                case CilElementType.Class:
                    // A Class constant adds only the type code already written above.
                    break;

                default:
                    throw new CilFormatException("Type " + _elementType + " is not supported constant type");
            }
        }

        /// <summary>
        /// Numbers are formatted with the current culture, so R4 and R8 text can differ between
        /// machines.
        /// </summary>
        public override string ToString()
        {
            var dataAddress = _blobAddress + 1;

            switch (_elementType)
            {
                case CilElementType.Boolean:
                    // Only a byte of exactly 1 prints as true; 0 and every other byte value print
                    // as false.
                    return dataAddress.ReadByte() == 1 ? "true": "false";

                case CilElementType.Char:
                    // Decodes the two value bytes as one little-endian UTF-16 code unit, read
                    // straight from the raw buffer at the value's offset.
                    return Encoding.Unicode.GetChars(dataAddress.RawData, (int)dataAddress.Offset, 2)[0].ToString();

                case CilElementType.I1:
                    return dataAddress.ReadSByte().ToString();

                case CilElementType.U1:
                    return dataAddress.ReadByte().ToString();

                case CilElementType.I2:
                    return dataAddress.ReadInt16().ToString();

                case CilElementType.U2:
                    return dataAddress.ReadUInt16().ToString();

                case CilElementType.I4:
                    return dataAddress.ReadInt32().ToString();

                case CilElementType.U4:
                    return dataAddress.ReadUInt32().ToString();

                case CilElementType.I8:
                    return dataAddress.ReadInt64().ToString();

                case CilElementType.U8:
                    return dataAddress.ReadUInt64().ToString();

                case CilElementType.R4:
                    return dataAddress.ReadSingle().ToString();

                case CilElementType.R8:
                    return dataAddress.ReadDouble().ToString();

                case CilElementType.String:
                    // Passes the blob start, not dataAddress, so CilUserString also receives the
                    // size prefix along with the characters.
                    return new CilUserString(_blobAddress).ToString();

                case CilElementType.Class:
                    return "(null)";

                default:
                    throw new CilFormatException("Type " + _elementType + " is not supported constant type");
            }
        }
    }
}
