/*
 * A read-only view over one property metadata row in a module's memory, read afresh on each
 * access. The row starts with a 2-byte flags field and a string heap index, followed by the
 * signature's blob index, so that position depends on the string heap index size. Getter and
 * setter come from the method semantics table by row index, and custom attributes come through a
 * coded index built from it.
 */
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.MappedSemantics
{
	public struct CilProperty
	{
		private readonly CilModule _module;
		private readonly CilAddress _address;
		/// <summary>
		/// Row index that keys lookups by property row rather than by address.
		/// </summary>
		private readonly uint _tableRowIndex;

		public CilProperty(CilModule module, CilAddress address, uint tableRowIndex)
		{
			_module = module;
			_address = address;
			_tableRowIndex = tableRowIndex;
		}

		public ushort Flags
		{
			get { return _address.ReadUInt16(); }
		}

		public CilNullTerminatedString Name
		{
			get { return _module.ReadString(_address + 2); }
		}

		public CilPropertySignature Signature
		{
			get { return new CilPropertySignature(_module.ReadBlob(_address + 2 + _module.StringHeapIndexSize), _module); }
		}

		public CilCustomAttributeEnumerable CustomAttributes
		{
			get { return new CilCustomAttributeEnumerable(_module, new CilHasCustomAttributeCodedIndex(CilHasCustomAttributeParentType.Property, _tableRowIndex)); }
		}

		public CilMethodDefinition? GetMethod
		{
			get
			{
				// Null when the method semantics table has no getter entry for this row.
				var methodSemanticsRecord = _module.MethodSemanticsTable.GetGetMethodForProperty(_tableRowIndex);
				return methodSemanticsRecord.HasValue ? _module.MethodDefTable.GetRowByIndex(methodSemanticsRecord.Value) : null;
			}
		}

		public CilMethodDefinition? SetMethod
		{
			get
			{
				var methodSemanticsRecord = _module.MethodSemanticsTable.GetSetMethodForProperty(_tableRowIndex);
				return methodSemanticsRecord.HasValue ? _module.MethodDefTable.GetRowByIndex(methodSemanticsRecord.Value) : null;
			}
		}

		public bool Equals(CilProperty prop)
		{
			// Matches on the row address alone, consistent with GetHashCode.
			return prop._address == _address;
		}


		public override bool Equals(object obj)
		{
			if (obj is CilProperty)
				return ((CilProperty)obj)._address == _address;
			return false;
		}

		public override int GetHashCode()
		{
			return _address.GetHashCode();
		}
	}
}
