using System;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil
{
    /// <summary>
    /// Represents .NET method signature.
    /// </summary>
    public struct CilMethodSignature
    {
        /// <summary>
        /// The address of the .NET method signature.
        /// </summary>
        public readonly CilAddress Address;

        private readonly CilMetadataStream _stream;

        /// <summary>
        /// Instantiates the <see cref="CilMethodSignature"/> structure.
        /// </summary>
        /// <param name="address">The address of the .NET method signature.</param>
        /// <param name="metadataStream">A reference to the metadata stream.</param>
        public CilMethodSignature(CilAddress address, CilMetadataStream metadataStream)
        {
            Address = address;
            _stream = metadataStream;
        }

        /// <summary>
        /// Gets a <see cref="Boolean"/> value indicating whether the method is "generic",
        /// i.e. it has one or more generic parameters.
        /// </summary>
        public bool IsGeneric
        {
            get
            {
                // Bit 0x10 of the leading calling-convention byte marks a generic method. When it
                // is set, a compressed generic parameter count comes next.
                return (Address.ReadByte() & 0x10) != 0;
            }
        }

        /// <summary>
        /// Gets the method's parameter count.
        /// </summary>
        public uint ParameterCount
        {
            get
            {
                var ptr = Address;
                // The calling-convention byte is skipped. Every getter then walks the same layout
                // from the start: optional generic count, parameter count, return type, and then
                // the parameters.
                ptr.Advance(1);

                if (IsGeneric)
                    ptr.AdvanceOverCompressedUInt32();

                return ptr.ReadCompressedUInt32();
            }
        }

        /// <summary>
        /// Gets the method's return type.
        /// </summary>
        public CilTypeSignature ReturnType
        {
            get
            {
                var ptr = Address;
                ptr.Advance(1);

                if (IsGeneric)
                    ptr.AdvanceOverCompressedUInt32();

                // The parameter count sits before the return type and has to be skipped without
                // being read.
                ptr.AdvanceOverCompressedUInt32();

                return new CilTypeSignature(ptr, _stream);
            }
        }

        /// <summary>
        /// Gets an iterator-like value allowing the user to access method's parameters.
        /// </summary>
        public CilMethodParameters Parameters
        {
            get
            {
                var ptr = Address;
                ptr.Advance(1);
                
                if (IsGeneric)
                    ptr.AdvanceOverCompressedUInt32();

                var paramCount = ptr.ReadCompressedUInt32AndAdvance();
                var retType = new CilTypeSignature(ptr, _stream);
                // Parameter types start right after the return type. Because the return type has
                // variable length, its encoded size is what locates them.
                ptr.Advance(retType.SizeInBytes);

                return new CilMethodParameters(ptr, paramCount, _stream);
            }
        }

        public uint SizeInBytes
        {
            get
            {
                var ptr = Address + 1;
                
                if (IsGeneric)
                    ptr.AdvanceOverCompressedUInt32();

                var paramCount = ptr.ReadCompressedUInt32AndAdvance();

                var retType = new CilTypeSignature(ptr, _stream);
                ptr.Advance(retType.SizeInBytes);

                while (paramCount > 0)
                {
                    var paramType = new CilTypeSignature(ptr, _stream);
                    ptr.Advance(paramType.SizeInBytes);

                    paramCount--;
                }

                // The result is the total encoded length. For example, a non-generic method with
                // one byte for the calling convention, one byte for the count, a one-byte return
                // type and two one-byte parameters gives 5.
                return ptr.Offset - Address.Offset;
            }
        }
    }
}
