using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil
{
    /// <summary>
    /// Represents a .NET method exception handler.
    /// </summary>
    /// <remarks>
    /// As a .NET method can have many associated exception handlers, developers are advised to pass <see langword="this"/> instance by reference
    /// (i.e. by using a 'ref' operator) whenever being handed off to another method. This will ensure optimal performance.
    /// </remarks>
    public struct CilExceptionHandler
    {
        /// <summary>
        /// Every field getter reads directly from the image at a fixed offset from this address.
        /// </summary>
        public CilAddress Address;
        private bool _isFat;

        public CilExceptionHandler(CilAddress handlerAddress, bool isFat)
        {
            Address = handlerAddress;
            _isFat = isFat;
        }

        public CilExceptionHandlerType Flags
        {
            get
            {
                // In the fat layout every field is four bytes wide. In the small layout the flags
                // and offsets take two bytes each and the lengths one byte each.
                if (_isFat)
                    return (CilExceptionHandlerType) Address.ReadUInt32();
                else
                    return (CilExceptionHandlerType) Address.ReadUInt16();
            }
        }

        public uint TryOffset
        {
            get
            {
                if (_isFat)
                    return (Address + 4).ReadUInt32();
                else
                    return (Address + 2).ReadUInt16();
            }
        }


        public uint TryLength
        {
            get
            {
                // In the small layout a try block is at most 255 bytes long, because its length is
                // a single byte at offset 4.
                if (_isFat)
                    return (Address + 8).ReadUInt32();
                else
                    return (Address + 4).ReadByte();
            }
        }

        public uint HandlerOffset
        {
            get
            {
                if (_isFat)
                    return (Address + 12).ReadUInt32();
                else
                    return (Address + 5).ReadUInt16();
            }
        }

        public uint HandlerLength
        {
            get
            {
                if (_isFat)
                    return (Address + 16).ReadUInt32();
                else
                    return (Address + 7).ReadByte();
            }
        }

        public CilMetadataToken ClassToken
        {
            get
            {
                // ClassToken and FilterOffset read the same four bytes, at offset 20 in the fat
                // layout and at offset 8 in the small layout. Which one applies depends on Flags,
                // and neither getter checks it.
                return _isFat ? (Address + 20).ReadMetadataToken() : (Address + 8).ReadMetadataToken();
            }
        }

        public uint FilterOffset
        {
            get
            {
                return _isFat ? (Address + 20).ReadUInt32() : (Address + 8).ReadUInt32();
            }
        }
    }
}
