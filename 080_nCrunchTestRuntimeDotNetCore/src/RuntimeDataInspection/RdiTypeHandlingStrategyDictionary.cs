/*
 * Implements a fixed-capacity hash table from type id to strategy, laid out in raw memory so that
 * processes can share it. The memory holds an int capacity, then one int head slot per bucket,
 * then packed entries chained through NextEntryIndex. Index 0 means no entry in both the head
 * slots and the links, so entry 0 is never used and the capacity is one more than the stored
 * count.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	[DebuggerStepThrough]
	public class RdiTypeHandlingStrategyDictionary
	{
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		private struct Entry
		{
			public int NextEntryIndex;
			public ulong TypeId;
			public RdiTypeHandlingStrategy Strategy;
		}

		private int _maxElements;
		private int _count;

		private unsafe int* _hashTable;
		private unsafe Entry* _entries;

		public static int GetSizeInMemory(int maxElements)
		{
			maxElements++; // This implementation uses index 0 as a null pointer
			return 4 + (4 * maxElements) + (Marshal.SizeOf(typeof(Entry)) * maxElements);
		}

		public static unsafe bool ExistsAtMemoryLocation(byte* memoryLocation)
		{
			// A stored count of zero or less means no dictionary has been written here.
			return *((int*)memoryLocation) > 0;
		}

		public unsafe RdiTypeHandlingStrategyDictionary(byte* basePosition)
		{
			var storedMaxElements = *((int*)basePosition);
			// A stored count of 0 leaves _maxElements at 0, so every lookup returns UseTypeName.
			_maxElements = storedMaxElements > 0 ? storedMaxElements + 1 : 0; // This implementation uses index 0 as a null pointer
			_hashTable = (int*)(basePosition + 4);
			_entries = (Entry*)(basePosition + 4 + (4 * storedMaxElements));
		}

		public unsafe RdiTypeHandlingStrategyDictionary(byte* basePosition, int maxElements)
		{
			_maxElements = maxElements + 1; // This implementation uses index 0 as a null pointer
			*((int*)basePosition) = maxElements;
			_hashTable = (int*)(basePosition + 4);
			_entries = (Entry*)(basePosition + 4 + (4 * maxElements));
			_count = 1;
		}
		
		public unsafe void AddEntry(ulong typeId, RdiTypeHandlingStrategy strategy)
		{
			// Holds at most maxElements entries, because _count starts at 1.
			if (_count == _maxElements)
			{
				throw new Exception("Exceeded max number of items");
			}

			var headEntry = getHeadEntry(typeId);

			var newEntry = _entries + _count;
			newEntry->TypeId = typeId;
			newEntry->Strategy = strategy;

			// The new entry becomes the bucket head and links to the old head, so for a duplicate
			// type id the newest entry is found first.
			if (*headEntry > 0)
			{
				var existingHead = *headEntry;
				newEntry->NextEntryIndex = existingHead;
			}

			*headEntry = (int)(newEntry - _entries); 

			_count++;
		}

		private unsafe int* getHeadEntry(ulong typeId)
		{
			// The bucket is typeId modulo the capacity. For example, maxElements 3 gives a
			// capacity of 4, and type id 10 lands in bucket 2.
			var index = (int)(typeId % (ulong)_maxElements);
			return _hashTable + index;
		}

		public unsafe RdiTypeHandlingStrategy GetHandlingStrategyForType(ulong typeId)
		{
			if (_maxElements == 0)
			{
				return RdiTypeHandlingStrategy.UseTypeName;
			}

			var headEntry = getHeadEntry(typeId);

			if (*headEntry == 0)
			{
				return RdiTypeHandlingStrategy.UseTypeName;
			}

			var entry = _entries + *headEntry;

			while (entry->TypeId != typeId)
			{
				if (entry->NextEntryIndex == 0)
				{
					return RdiTypeHandlingStrategy.UseTypeName;
				}

				entry = _entries + entry->NextEntryIndex;
			}

			return entry->Strategy;
		}
	}
}
