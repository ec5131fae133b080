/*
 * Builds lazy lookup arrays from the MethodSemantics metadata table. They link methods to the
 * properties and events they belong to, and properties and events to their get, set, add and
 * remove methods. Each public lookup first calls ensureIndexesExist, which scans every row once
 * and fills six arrays indexed by 1-based row number; later calls reuse them. A lookup returns
 * null when no semantics row names that index. Rows themselves resolve to a CilMethodSemantics
 * that reads its flags from the row address.
 */
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;
namespace nCrunch.Compiler.Cil.Methods
{
	public class CilMethodSemanticsTable : CilTable<CilMethodSemantics,CilModule>
	{
		/// <summary>
		/// Each array has one slot per row of the table it is keyed by, plus slot 0, which is never
		/// written because row indexes start at 1.
		/// </summary>
		private volatile uint?[] _propertyRowIndexesByMethodRowIndex;
		private volatile uint?[] _getMethodRowIndexesByPropertyRowIndex;
		private volatile uint?[] _setMethodRowIndexesByPropertyRowIndex;
		private volatile uint?[] _eventRowIndexesByMethodRowIndex;
		private volatile uint?[] _addMethodRowIndexesByEventRowIndex;
		private volatile uint?[] _removeMethodRowIndexesByEventRowIndex;

		public CilMethodSemanticsTable(CilModule module, CilTableInfo tableInfo)
			: base(module, tableInfo)
		{
		
		}

		private void ensureIndexesExist()
		{
			// Only the last array assigned after the loop is checked, so once it is set the other
			// five are set too.
			if (_removeMethodRowIndexesByEventRowIndex != null)
				return;

			// Sized NumberOfRows + 1 so a 1-based index can be used directly: a MethodDef table
			// with 5 rows gives length 6 and valid slots 1 to 5.
			var propertyRowIndexesByMethodRowIndex = new uint?[Module.TableInfo[(int)CilTableId.MethodDef].NumberOfRows + 1];
			var getMethodRowIndexesByPropertyRowIndex= new uint?[Module.TableInfo[(int)CilTableId.Property].NumberOfRows + 1];
			var setMethodRowIndexesByPropertyRowIndex = new uint?[Module.TableInfo[(int)CilTableId.Property].NumberOfRows + 1];

			var eventRowIndexesByMethodRowIndex = new uint?[Module.TableInfo[(int)CilTableId.MethodDef].NumberOfRows + 1];
			var addMethodRowIndexesByEventRowIndex = new uint?[Module.TableInfo[(int)CilTableId.Event].NumberOfRows + 1];
			var removeMethodRowIndexesByEventRowIndex = new uint?[Module.TableInfo[(int)CilTableId.Event].NumberOfRows + 1];

			var rowAddress = TableInfo.TableAddress;
			var methodDefIndexSize = Module.GetTableIndexSize(CilTableId.MethodDef);
			var hasSemanticsIndexSize = Module.GetCodedIndexSize(CilCodedIndexType.HasSemantics);
			// Each row is a 2-byte flag word, then a MethodDef index, then a HasSemantics coded
			// index. Each index is 2 or 4 bytes wide depending on the module, and the cursor is
			// advanced past each field by hand.
			for (var rowIndex = 1; rowIndex <= TableInfo.NumberOfRows; rowIndex++)
			{
				var semantics = (CilMethodSemanticsAttributes) rowAddress.ReadUInt16AndAdvance();
				var methodDefRowIndex = methodDefIndexSize == 2 ? rowAddress.ReadUInt16() : rowAddress.ReadUInt32();
				rowAddress.Advance(methodDefIndexSize);
				var hasSemanticsTypeIndex = new CilHasSemanticsIndex(hasSemanticsIndexSize == 2 ? rowAddress.ReadUInt16() : rowAddress.ReadUInt32());
				rowAddress.Advance(hasSemanticsIndexSize);

				// Any parent other than Property is treated as an event. When two rows name the
				// same method the later row wins. A row with both getter and setter flags is
				// stored only as a getter, and likewise add is preferred over remove.
				if (hasSemanticsTypeIndex.ParentType == CilHasSemanticsType.Property)
				{
					propertyRowIndexesByMethodRowIndex[(int) methodDefRowIndex] = hasSemanticsTypeIndex.TableIndex;
					if ((semantics & CilMethodSemanticsAttributes.PropertyGetter) != 0)
						getMethodRowIndexesByPropertyRowIndex[hasSemanticsTypeIndex.TableIndex] = methodDefRowIndex;
					else if ((semantics & CilMethodSemanticsAttributes.PropertySetter) != 0)
						setMethodRowIndexesByPropertyRowIndex[hasSemanticsTypeIndex.TableIndex] = methodDefRowIndex;
				}
				else
				{
					eventRowIndexesByMethodRowIndex[(int)methodDefRowIndex] = hasSemanticsTypeIndex.TableIndex;
					if ((semantics & CilMethodSemanticsAttributes.EventAddOn) != 0)
						addMethodRowIndexesByEventRowIndex[hasSemanticsTypeIndex.TableIndex] = methodDefRowIndex;
					else if ((semantics & CilMethodSemanticsAttributes.EventRemoveOn) != 0)
						removeMethodRowIndexesByEventRowIndex[hasSemanticsTypeIndex.TableIndex] = methodDefRowIndex;
				}
			}

			// The fields are set only after the whole table has been scanned, and the guard field
			// is assigned last.
			_propertyRowIndexesByMethodRowIndex = propertyRowIndexesByMethodRowIndex;
			_getMethodRowIndexesByPropertyRowIndex = getMethodRowIndexesByPropertyRowIndex;
			_setMethodRowIndexesByPropertyRowIndex = setMethodRowIndexesByPropertyRowIndex;
			_eventRowIndexesByMethodRowIndex = eventRowIndexesByMethodRowIndex;
			_addMethodRowIndexesByEventRowIndex = addMethodRowIndexesByEventRowIndex;
			_removeMethodRowIndexesByEventRowIndex = removeMethodRowIndexesByEventRowIndex;
		}

		public uint? GetPropertyRowIndexForMethod(uint methodDefRowIndex)
		{
			ensureIndexesExist();
			// An index beyond the row count throws IndexOutOfRangeException.
			return _propertyRowIndexesByMethodRowIndex[methodDefRowIndex];
		}

		public uint? GetGetMethodForProperty(uint propertyRowIndex)
		{
			ensureIndexesExist();
			return _getMethodRowIndexesByPropertyRowIndex[propertyRowIndex];
		}

		public uint? GetSetMethodForProperty(uint propertyRowIndex)
		{
			ensureIndexesExist();
			return _setMethodRowIndexesByPropertyRowIndex[propertyRowIndex];
		}

		public uint? GetEventRowIndexForMethod(uint methodDefRowIndex)
		{
			ensureIndexesExist();
			return _eventRowIndexesByMethodRowIndex[methodDefRowIndex];
		}

		public uint? GetAddMethodForEvent(uint eventRowIndex)
		{
			ensureIndexesExist();
			return _addMethodRowIndexesByEventRowIndex[eventRowIndex];
		}

		public uint? GetRemoveMethodForEvent(uint eventRowIndex)
		{
			ensureIndexesExist();
			return _removeMethodRowIndexesByEventRowIndex[eventRowIndex];
		}

		protected override CilMethodSemantics ResolveRow(CilAddress rowAddress, uint tableRowIndex)
		{
			return new CilMethodSemantics(rowAddress);
		}
	}

	public struct CilMethodSemantics
	{
		public CilAddress Address;

		public CilMethodSemantics(CilAddress rowAddress)
		{
			Address = rowAddress;
		}

		/// <summary>
		/// Reads the 2-byte flag word at the start of the row.
		/// </summary>
		public uint Semantics { get { return Address.ReadUInt16(); } }
	}
}
