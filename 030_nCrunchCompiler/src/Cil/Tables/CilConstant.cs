using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Utility;
using CilElementType = nCrunch.Compiler.Cil.CecilCode.ElementType;

namespace nCrunch.Compiler.Cil.Tables
{
    /// <summary>
    /// One Constant row: a 1-byte element type and a padding byte, the owner (a field, parameter
    /// or property) and the blob holding the value.
    /// </summary>
    public struct CilConstant
    {
        public readonly CilAddress Address;
        private readonly CilModule _module;

        public CilConstant(CilAddress rowAddress, CilModule module)
        {
            Address = rowAddress;
            _module = module;
        }

        public CilElementType ElementType => (CilElementType) Address.ReadByte();

        public CilHasConstantIndex Parent => new CilHasConstantIndex(_module.ReadCodedIndex(Address + 2, CilCodedIndexType.HasConstant));

        public CilConstantValue Value => new CilConstantValue(ElementType, _module.ReadBlobAsAddress(Address + 2 + _module.GetCodedIndexSize(CilCodedIndexType.HasConstant)));
    }
}
