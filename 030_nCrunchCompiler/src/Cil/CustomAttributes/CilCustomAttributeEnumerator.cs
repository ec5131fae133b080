/*
 * Walks the custom attribute table's sorted entries from a given first position and yields the
 * rows whose parent matches one coded index. It stops at the first entry whose parent row index
 * differs. It therefore relies on SortedAttributes keeping all entries for one parent row index
 * next to each other. Entries that share the row index but carry a different parent tag are
 * skipped and do not end the walk.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.CustomAttributes
{
	public struct CilCustomAttributeEnumerator : IEnumerator<CilCustomAttribute>
	{
		private readonly CilCustomAttributeTable _customAttributeTable;
		private readonly CilHasCustomAttributeCodedIndex _parent;
		private readonly uint _startIndex;
		private uint _currentIndex;

		public CilCustomAttributeEnumerator(CilCustomAttributeTable cilCustomAttributeTable, uint firstAttributeSortedIndex, CilHasCustomAttributeCodedIndex parent) :this()
		{
			_customAttributeTable = cilCustomAttributeTable;
			// Set one before the first index so the first MoveNext lands on it: 5 gives 4, then 5.
			// With 0, the unsigned value wraps to uint.MaxValue and the increment wraps back to 0.
			// Reset returns to this value.
			_startIndex = _currentIndex = firstAttributeSortedIndex - 1;
			_parent = parent;
		}

		public CilCustomAttribute Current
		{
			// Builds the attribute from the stored row offset in the module's raw data, so it is
			// meaningful only after MoveNext returned true.
			get { return new CilCustomAttribute(new CilAddress(_customAttributeTable.Module.RawData, _customAttributeTable.SortedAttributes[(int)_currentIndex].AttributeOffset), _customAttributeTable.Module); }
		}

		object IEnumerator.Current
		{
			get
			{
				CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
				return Current;
			}
		}

		public void Dispose()
		{
		}

		public bool MoveNext()
		{
			while (true)
			{
				_currentIndex++;
				if (_currentIndex >= _customAttributeTable.SortedAttributes.Count)
					return false;

				var attributeEntry = _customAttributeTable.SortedAttributes[(int)_currentIndex];
				if (attributeEntry.Parent.TableIndex != _parent.TableIndex)
					return false;

				// The same row number under another parent tag belongs to a different metadata
				// object, so that entry is passed over.
				if (_customAttributeTable.SortedAttributes[(int)_currentIndex].Parent.ParentType != _parent.ParentType)
					continue;

				return true;
			}
		}

		public void Reset()
		{
			_currentIndex = _startIndex;
		}
	}
}
