/*
 * A session is built over a shared block of log state: a process given a runtime config creates
 * and fills that block, and other processes attach to it. From the element counts held there,
 * every process works out the same field limits, opens the rolling data and index-chain logs at
 * the shared write positions, and opens per-component scope and data point tables. getTable maps
 * 1-based element ids to table entries and gives null for anything out of range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	public partial class RdiSession
	{
		/// <summary>
		/// Indexed directly by mapping id; slots for ids with no component keep their default
		/// value.
		/// </summary>
		private RdiComponentElementCount[] _elementCountByMappingId;

		/// <summary>
		/// With a runtime config this process starts the session: it sizes and fills the shared log
		/// state, creates the tables and saves the field limits. Without one it joins the session
		/// whose state another process of the same host already made.
		/// </summary>
		public unsafe RdiSession(string sessionId, Dictionary<string, string> settingOverrides, string logDirectory, RdiRuntimeConfig runtimeConfig, RdiStorageState storageState, RdiWriterPosition writerPosition, IRdiTypeHandlingStrategyProvider typeHandlingStrategyProvider)
		{
			SessionId = sessionId;
			_logDirectory = logDirectory;
			IsPrimary = runtimeConfig != null;
			settingOverrides = settingOverrides ?? new Dictionary<string, string>();

			if (IsPrimary)
			{
				Directory.CreateDirectory(logDirectory);
				// The size is computed from the number of components, so the block also has room
				// for the trailing element counts.
				Win32.SetEnvironmentVariable(_logStateSizeVariableName, RdiLogState.GetSize(runtimeConfig.ElementCounts.ElementCountByMappingId.Count).ToString());
				Win32.SetEnvironmentVariable(_sessionIdVariableName, sessionId);
			}

			_sharedMemory = CreateSharedLogState(sessionId);
			// Null means no shared state exists under this session id.
			if (_sharedMemory == null)
				throw new Exception("No RDI session has been set up for this process");

			_logState = (RdiLogState*)_sharedMemory.GetPointer(0);

			if (IsPrimary)
			{
				prepareNewSession(logDirectory, runtimeConfig, typeHandlingStrategyProvider, settingOverrides);
				// The primary carries the previous run's positions forward, so new records follow
				// the old ones.
				_logState->DataLog.WritePosition = writerPosition.DataLogPosition;
				_logState->IndexChain.WritePosition = writerPosition.IndexChainPosition;
			}

			// The highest counts across all components set the id field widths, so every
			// component's ids fit in them.
			var highestScopeCount = 0;
			var highestDataPointCount = 0;
			for (var i = 0; i < _logState->ElementCounts; i++)
			{
				var elementCount = RdiLogState.GetElementCount(_logState, i);
				highestScopeCount = Math.Max(highestScopeCount, elementCount.ScopeCount);
				highestDataPointCount = Math.Max(highestDataPointCount, elementCount.DataPointCount);
			}

			// Every process derives the limits from the same shared values, and only the primary
			// writes them to disk.
			FieldLimits = new RdiFieldLimits(_logState->HighestComponentMappingId, highestScopeCount, highestDataPointCount, _logState->HighestCoverageMarkerIndex, _logState->DataLog.BaseFileMaxSize);
			if (IsPrimary)
				FieldLimits.Save(logDirectory);

			prepareTypeHandlingStrategyDictionaries(typeHandlingStrategyProvider);

			DataLog = new RollingMemoryMappedFileSet(Path.Combine(logDirectory, DataLogFileNamePrefix), &_logState->DataLog, storageState);
			IndexChainLog = new RollingMemoryMappedFileSet(Path.Combine(logDirectory, IndexChainFileNamePrefix), &_logState->IndexChain, storageState);

			// Arrays hold highest id + 1 slots, so a mapping id indexes them directly.
			_elementCountByMappingId = new RdiComponentElementCount[_logState->HighestComponentMappingId + 1];
			ScopeTableFilesByComponentMappingId = new PersistentMemoryMappedFile[_logState->HighestComponentMappingId + 1];
			DataPointTableFilesByComponentMappingId = new PersistentMemoryMappedFile[_logState->HighestComponentMappingId + 1];
			for (var i = 0; i < _logState->ElementCounts; i++)
			{
				var elementCount = RdiLogState.GetElementCount(_logState, i);
				_elementCountByMappingId[elementCount.ComponentMappingId] = elementCount;
				prepareScopeTable(runtimeConfig, elementCount.ComponentMappingId, elementCount.ScopeCount, settingOverrides);
				prepareDataPointTable(runtimeConfig, elementCount.ComponentMappingId, elementCount.DataPointCount, settingOverrides);
			}

			StateMachineTracker = new RdiStateMachineTracker();
			_typeIdCache = new Dictionary<Type, ulong>();
			// The cache gets a capacity of at least 1, even when the configured size is 0.
			Cache = new LightweightCache<string, RdiFilePointer>(Math.Max(_logState->CacheSize, 1));
		}

		/// <summary>
		/// Numbers threads across every process of the session, from 1.
		/// </summary>
		public unsafe int AllocateInterprocessThreadId()
		{
			// An atomic increment of the shared counter, so the first call returns 1 and no two
			// threads get the same id.
			return Interlocked.Increment(ref _logState->InterprocessThreadCount);
		}

		/// <summary>
		/// Scope and data point ids start at 1, and entry 0 of a table belongs to id 1. Null for a
		/// component or id that has no table entry.
		/// </summary>
		public unsafe RdiScopeTableEntry* GetScopeTableEntry(int componentMappingId, uint scopeTransientId)
		{
			var table = getTable(ScopeTableFilesByComponentMappingId, componentMappingId, scopeTransientId, RdiStructureSizes.RdiScopeTableEntrySize);
			return (RdiScopeTableEntry*)table;
		}

		public unsafe RdiDataPointTableEntry* GetDataPointTableEntry(int componentMappingId, uint dataPointTransientId)
		{
			return (RdiDataPointTableEntry*)getTable(DataPointTableFilesByComponentMappingId, componentMappingId, dataPointTransientId, RdiStructureSizes.RdiDataPointTableEntrySize);
		}

		private unsafe byte* getTable(PersistentMemoryMappedFile[] tables, int componentMappingId, uint elementTransientId, uint entrySize)
		{
			// Id 0, negative or too-large mapping ids, and components without a table all return
			// null.
			if (elementTransientId == 0 || componentMappingId < 0 || componentMappingId >= tables.Length || tables[componentMappingId] == null)
				return null;

			var elementCount = _elementCountByMappingId[componentMappingId];
			// The reference comparison picks which count bounds the id.
			var count = tables == ScopeTableFilesByComponentMappingId ? elementCount.ScopeCount : elementCount.DataPointCount;
			if (elementTransientId > count)
				return null;

			// With 16-byte entries, for example, id 3 maps to offset (3 - 1) * 16 = 32.
			return tables[componentMappingId].GetPointer((int)((elementTransientId - 1) * entrySize));
		}
	}
}
