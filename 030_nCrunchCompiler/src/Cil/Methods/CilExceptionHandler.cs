/*
 * Reads one exception handling clause of a method body straight from memory through a CilAddress,
 * decoding each field only when it is asked for. IsFat selects one of the two ECMA-335 clause
 * layouts: small, which is 12 bytes, or fat, which is 24 bytes. Every property picks its offset
 * and field width from that flag.
 */
using System;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Methods
{
    public struct CilExceptionHandler
    {
        public readonly CilAddress Address;
        /// <summary>
        /// The caller sets this from the section header, because the clause bytes carry no marker
        /// of their own format.
        /// </summary>
        public readonly bool IsFat;

        public CilExceptionHandler(CilAddress handlerAddress, bool isFat)
        {
            Address = handlerAddress;
            IsFat = isFat;
        }

        public uint SizeInBytes
        {
            // The enumerator also uses this value as the stride from one clause to the next.
            get { return (uint) (IsFat ? 24 : 12); }
        }

        public CilExceptionHandlerType Flags
        {
            // The fat layout stores the flags in four bytes, and the cast to ushort keeps only the
            // low 16 bits, so both layouts give a value of the same width.
            get { return IsFat ? (CilExceptionHandlerType) (ushort) Address.ReadUInt32() : (CilExceptionHandlerType) Address.ReadUInt16(); }
        }

        public uint TryOffset
        {
            get { return IsFat ? (Address + 4).ReadUInt32() : (Address + 2).ReadUInt16(); }
        }

        public uint TryLength
        {
            get { return IsFat ? (Address + 8).ReadUInt32() : (Address + 4).ReadByte(); }
        }

        public uint TryEnd
        {
            // A try offset of 16 with a length of 10 gives an end of 26, the first byte after the
            // protected region.
            get { return TryOffset + TryLength; }
        }

        public uint HandlerOffset
        {
            get { return IsFat ? (Address + 12).ReadUInt32() : (Address + 5).ReadUInt16(); }
        }

        public uint HandlerLength
        {
            get { return IsFat ? (Address + 16).ReadUInt32() : (Address + 7).ReadByte(); }
        }

        public uint HandlerEnd
        {
            get { return HandlerOffset + HandlerLength; }
        }

        public CilMetadataToken ClassToken
        {
            // These are the same bytes that FilterOffset reads, and the clause kind in Flags
            // decides which of the two readings is meaningful.
            get { return IsFat ? (Address + 20).ReadMetadataToken() : (Address + 8).ReadMetadataToken(); }
        }

        public uint FilterOffset
        {
            get { return IsFat ? (Address + 20).ReadUInt32() : (Address + 8).ReadUInt32(); }
        }
    }
}
