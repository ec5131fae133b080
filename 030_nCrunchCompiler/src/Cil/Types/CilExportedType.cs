/*
 * Reads one row of the module's ExportedType metadata table, which names a type that lives outside
 * this module. The row starts with two four-byte columns, flags and a type def id. Then come
 * string heap indexes for the name and namespace, then an Implementation coded index. A row whose
 * implementation points into this same table is nested, and EnclosingType follows that link.
 */
using nCrunch.Common;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Types
{
	public struct CilExportedType
	{
		private readonly CilAddress _rowAddress;
		private readonly CilModule _module;

		public CilExportedType(CilAddress rowAddress, CilModule module)
		{
			_rowAddress = rowAddress;
			_module = module;
		}

		public CilNullTerminatedString TypeName
		{
			get { return _module.ReadString(_rowAddress + 4 + 4); }
		}

		public CilNullTerminatedString TypeNamespace
		{
			get { return _module.ReadString(_rowAddress + 4 + 4 + _module.StringHeapIndexSize); }
		}

		public CilImplementationIndex Implementation
		{
			get
			{ 
				var address = _rowAddress + 4 + 4 + _module.StringHeapIndexSize + _module.StringHeapIndexSize;
				return new CilImplementationIndex(_module.ReadCodedIndex(address, CilCodedIndexType.Implementation));
			}
		}

		public CilExportedType? EnclosingType
		{
			get
			{
				var implementation = Implementation;

				if (implementation.RedirectionTarget != CilImplementationIndexType.ExportedType)
					return null;

				var enclosingIndex = implementation.TableIndex;
				return _module.ExportedTypeTable.GetRowByIndex(enclosingIndex);
			}
		}

		/// <summary>
		/// Recurses to the outermost enclosing row and returns that row's implementation table
		/// index, which is an AssemblyRef row when its target is an assembly reference.
		/// </summary>
		public uint AssemblyRefIndex
		{
			get
			{
				var enclosingType = EnclosingType;

				if (enclosingType.HasValue)
					return enclosingType.Value.AssemblyRefIndex;

				return Implementation.TableIndex;
			}
		}

		public ulong GetId()
		{
			var hash = new FNV64(2166136261);
			TypeName.Hash(ref hash);
			TypeNamespace.Hash(ref hash);
		
			var enclosing = EnclosingType;
			// Folding in the enclosing type's id keeps nested types apart when they share a name
			// and namespace but sit under different enclosing types.
			if (enclosing.HasValue)
				hash.AddToHash(enclosing.Value.GetId());

			return hash.Value;
		}
	}
}
