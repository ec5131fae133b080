/*
 * A view over a property signature blob: a calling convention byte, a compressed count and then
 * the property type.
 */
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.MappedSemantics
{
	public struct CilPropertySignature
	{
		private readonly CilAddress _address;
		private readonly CilModule _module;

		public CilPropertySignature(CilBlob blobAddress, CilModule module)
		{
			_address = blobAddress.Data;
			_module = module;
		}

		public byte CallingConvention
		{
			get { return _address.ReadByte(); }
		}

		public uint Count
		{
			get { return (_address + 1).ReadCompressedUInt32(); }
		}

		public CilTypeSignature Type
		{
			get
			{
				// Skips the convention byte and the variable-width count to reach the type.
				var address = _address + 1;
				address.AdvanceOverCompressedUInt32();
				return new CilTypeSignature(address, _module);
			}
		}
	}
}
