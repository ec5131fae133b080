/*
 * A table of map rows, each linking a parent type to the first row of its property or event list.
 * On the first lookup it builds an array indexed by TypeDef row that packs each type's list start
 * with the next map row's list start, which bounds the list. Types without a map row stay null.
 */
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.MappedSemantics
{
	public class CilMapTable : CilTable<CilPropertyOrEventMap, CilModule>
	{
		/// <summary>
		/// Low 32 bits hold the list start and high 32 bits the exclusive end. Volatile, so readers
		/// see a finished array; concurrent first calls may each build one, with equal contents.
		/// </summary>
		private volatile ulong?[] _listStartAndEndRowIndexesByTypeDefTableRowIndex;

		public CilMapTable(CilModule module, CilTableInfo tableInfo)
			: base(module, tableInfo)
		{
		}

		protected override CilPropertyOrEventMap ResolveRow(CilAddress rowAddress, uint tableRowIndex)
		{
			return new CilPropertyOrEventMap(Module, rowAddress);
		}

		private void ensureIndexExists()
		{
			if (_listStartAndEndRowIndexesByTypeDefTableRowIndex == null)
			{
				// Has one extra slot because TypeDef row indexes start at 1 and are used directly.
				var index = new ulong?[Module.TableInfo[(int)CilTableId.TypeDef].NumberOfRows + 1];

				CilPropertyOrEventMap? previous = null;

				foreach (var item in this)
				{
					if (previous.HasValue)
						index[previous.Value.ParentTypeDefRowIndex] = previous.Value.ListStartIndex | ((ulong) item.ListStartIndex << 32);

					previous = item;
				}

				if (previous.HasValue)
					index[previous.Value.ParentTypeDefRowIndex] = previous.Value.ListStartIndex | (ulong.MaxValue << 32);

				_listStartAndEndRowIndexesByTypeDefTableRowIndex = index;
			}
		}

		public uint? GetListStartRowIndex(uint typeDefTableRowIndex)
		{
			ensureIndexExists();
			var range = _listStartAndEndRowIndexesByTypeDefTableRowIndex[typeDefTableRowIndex];
			if (range == null)
				return null;

			return (uint) range.Value;
		}

		public uint? GetListEndRowIndex(uint typeDefTableRowIndex)
		{
			ensureIndexExists();
			var range = _listStartAndEndRowIndexesByTypeDefTableRowIndex[typeDefTableRowIndex];
			if (range == null)
				return null;

			// For the last map row's type this yields 0xFFFFFFFF.
			return (uint) (range.Value >> 32);
		}
	}
}
