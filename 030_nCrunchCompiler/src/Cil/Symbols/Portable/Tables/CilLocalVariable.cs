/*
 * Reads a portable LocalVariable row in place: uint16 attributes at offset 0, uint16 variable
 * index at 2, and a string heap index at 4 resolved through the module.
 */
using nCrunch.Compiler.Cil.Utility;
using System;

namespace nCrunch.Compiler.Cil.Symbols.Portable.Tables
{
    public struct CilLocalVariable
    {
        private readonly CilAddress _rowAddress;
        private readonly CilPortableSymbolsModule _module;

        public CilLocalVariable(CilPortableSymbolsModule module, CilAddress rowAddress)
        {
            _rowAddress = rowAddress;
            _module = module;
        }

        public ushort Attributes => _rowAddress.ReadUInt16();
        public ushort Index => (_rowAddress + 2).ReadUInt16();

        public CilNullTerminatedString Name => _module.ReadString(_rowAddress + 4);
    }
}
