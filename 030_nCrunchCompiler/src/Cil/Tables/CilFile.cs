/*
 * Views one File metadata row: a 4-byte flags value followed by a string heap index for the file
 * name, both read on each access.
 */
using System;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public struct CilFile
    {
        [NonSerialized] private readonly CilAddress _rowAddress;
        [NonSerialized] private readonly CilModule _module;

        public CilFile(CilAddress rowAddress, CilModule module)
        {
            _rowAddress = rowAddress;
            _module = module;
        }

        public CilFileAttributes Flags
        {
            get { return (CilFileAttributes)_rowAddress.ReadUInt32(); }
        }

        public CilNullTerminatedString Name
        {
            get { return _module.ReadString(_rowAddress + 4); }
        }
    }
}
