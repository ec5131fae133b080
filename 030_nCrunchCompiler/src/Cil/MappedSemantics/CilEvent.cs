/*
 * A read-only view over one event metadata row in a module's memory; nothing is cached, so values
 * are read on each access. The row holds a 2-byte flags field, a string heap index and a
 * TypeDefOrRef coded index, so the later field's offset depends on the module's string heap index
 * size. Add and remove accessors are looked up in the method semantics table by row index.
 */
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.MappedSemantics
{
	public struct CilEvent
	{
		private readonly CilModule _module;
		private readonly CilAddress _address;
		/// <summary>
		/// Row index that keys custom attribute and method semantics lookups, which find the event
		/// by index rather than by address.
		/// </summary>
		private readonly uint _tableRowIndex;

		public CilEvent(CilModule module, CilAddress address, uint tableRowIndex)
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

		public CilTypeDefOrRefIndex EventType
		{
			// Skips the flags and the variable-width name index to reach the coded index.
			get { return new CilTypeDefOrRefIndex(_module.ReadCodedIndex(_address + 2 + _module.StringHeapIndexSize, CilCodedIndexType.TypeDefOrRef)); }
		}

		public CilCustomAttributeEnumerable CustomAttributes
		{
			get { return new CilCustomAttributeEnumerable(_module, new CilHasCustomAttributeCodedIndex(CilHasCustomAttributeParentType.Event, _tableRowIndex)); }
		}

		public CilMethodDefinition? AddMethod
		{
			get
			{
				// Null when the method semantics table has no add entry for this event.
				var methodSemanticsRecord = _module.MethodSemanticsTable.GetAddMethodForEvent(_tableRowIndex);
				return methodSemanticsRecord.HasValue ? _module.MethodDefTable.GetRowByIndex(methodSemanticsRecord.Value) : null;
			}
		}

		public CilMethodDefinition? RemoveMethod
		{
			get
			{
				var methodSemanticsRecord = _module.MethodSemanticsTable.GetRemoveMethodForEvent(_tableRowIndex);
				return methodSemanticsRecord.HasValue ? _module.MethodDefTable.GetRowByIndex(methodSemanticsRecord.Value) : null;
			}
		}

		public bool Equals(CilEvent prop)
		{
			// Equality and hashing use only the row address and ignore the module.
			return prop._address == _address;
		}
		

		public override bool Equals(object obj)
		{
			if (obj is CilEvent)
				return ((CilEvent) obj)._address == _address;
			return false;
		}

		public override int GetHashCode()
		{
			return _address.GetHashCode();
		}
	}
}
