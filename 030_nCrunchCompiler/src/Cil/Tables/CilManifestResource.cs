/*
 * Views one ManifestResource row, read on each access: a 4-byte offset into the resources section,
 * 4-byte flags and a string heap index for the name.
 */
using System;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public struct CilManifestResource
    {
        [NonSerialized] public CilAddress Address;
        [NonSerialized] private CilModule _module;

        public CilManifestResource(CilAddress rowAddress, CilModule module)
        {
            Address = rowAddress;
            _module = module;
        }

        public uint Offset
        {
            get { return Address.ReadUInt32(); }
        }

        public uint Flags
        {
            get { return (Address + 4).ReadUInt32(); }
        }

        public CilNullTerminatedString Name
        {
            get { return _module.ReadString(Address + 8); }
        }
    }
}
