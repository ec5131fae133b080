/*
 * Maps type ids to the type definitions that this module's exported types forward to. On the first
 * lookup, every row is hashed by GetId into a dictionary, with later rows overwriting earlier ones
 * that have the same id. An entry's definition is resolved only when it is first requested, from
 * the module or assembly named by the outermost enclosing row. The result is written back so later
 * lookups reuse it. Dictionary reads and writes happen under a lock on the dictionary.
 */
using System.Collections.Generic;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Types
{
	public class CilExportedTypeTable : CilTable<CilExportedType, CilModule>
	{
		/// <summary>
		/// Null until first use and assigned only after it is filled, so readers never see a partly
		/// built dictionary.
		/// </summary>
		private volatile Dictionary<ulong, ExportedTypeReference> _forwardedTypeById;

		public CilExportedTypeTable(CilModule module, CilTableInfo tableInfo) : base(module, tableInfo)
		{
		}

		protected override CilExportedType ResolveRow(CilAddress rowAddress, uint tableRowIndex)
		{
			return new CilExportedType(rowAddress, Module);
		}

		public CilTypeDefinition GetTypeById(ulong typeId)
		{
			// Two threads can both find the field null and each build a dictionary; the later
			// assignment replaces the earlier one.
			if (_forwardedTypeById == null)
			{
				var forwardedTypesById = new Dictionary<ulong, ExportedTypeReference>((int)TableInfo.NumberOfRows);

				foreach (var exportedType in this)
				{
					forwardedTypesById[exportedType.GetId()] = new ExportedTypeReference{ExportedType = exportedType};
				}

				_forwardedTypeById = forwardedTypesById;
			}

			// Read once into a local so the lock and every lookup use the same dictionary instance
			// even if the field is replaced meanwhile.
			var forwardedTypeById = _forwardedTypeById;
			ExportedTypeReference exportedTypeReference;
			bool found;
			lock (forwardedTypeById)
			{
				found = forwardedTypeById.TryGetValue(typeId, out exportedTypeReference);
			}
			if (found)
			{
				if (!exportedTypeReference.TypeDef.HasValue)
				{
					// A nested exported type is implemented where its outermost enclosing type is: in
					// another file of this assembly or in a referenced assembly.
					var outermostType = exportedTypeReference.ExportedType;
					while (outermostType.EnclosingType.HasValue)
						outermostType = outermostType.EnclosingType.Value;
					var implementation = outermostType.Implementation;

					CilTypeDefinition remoteTypeDef;

					switch (implementation.RedirectionTarget)
					{
						case CilImplementationIndexType.File:
							remoteTypeDef = Module.ModuleRefTable.GetModuleByFileTableIndex(implementation.TableIndex).TypeDefTable.GetTypeById(typeId);
							break;
						case CilImplementationIndexType.AssemblyRef:
						// A nested exported type whose outermost enclosing type is in a referenced
						// assembly takes that assembly through AssemblyRefIndex.
						case CilImplementationIndexType.ExportedType:
							remoteTypeDef = Module.AssemblyRefTable.GetAssemblyModuleByRowIndex(exportedTypeReference.ExportedType.AssemblyRefIndex).TypeDefTable.GetTypeById(typeId);
							break;
						default:
							throw new System.NotSupportedException();
					}
					lock (forwardedTypeById)
					{
						// Stores a new struct with TypeDef filled in, because the dictionary holds
						// structs by value and changing the local would not update the entry.
						forwardedTypeById[typeId] = exportedTypeReference = new ExportedTypeReference{ExportedType = exportedTypeReference.ExportedType, TypeDef = remoteTypeDef};
					}
				}
				return exportedTypeReference.TypeDef.Value;
			}
			
			// An unknown id ends in an exception instead of a default value.
			throw new CilResolutionFailedException("The expected type with identifier '" + typeId + "' was not found in this assembly");
		}

		/// <summary>
		/// TypeDef stays null until the first lookup of this entry resolves it.
		/// </summary>
		private struct ExportedTypeReference
		{
			public CilTypeDefinition? TypeDef;
			public CilExportedType ExportedType;
		}
	}
}
