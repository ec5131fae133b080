/*
 * Binds one runtime-data-inspection session to shared memory and disk: a packed RdiLogState block
 * shared between processes, two rolling memory-mapped logs for data and index chains, a scope
 * table file and a data point table file per component mapping id, and a type-handling strategy
 * dictionary in its own shared block. Shared memory names join the host process id from the
 * environment with the session id, so every process of a session attaches to the same blocks.
 * prepareNewSession must fill the shared state before prepareTypeHandlingStrategyDictionaries
 * reads its size from it. Table settings are written only into newly created files, and CloseLogs
 * releases everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	[DebuggerStepThrough]
	public partial class RdiSession
	{
		public const string DataLogFileNamePrefix = "Log_";
		public const string IndexChainFileNamePrefix = "LogIndex_";

		/// <summary>
		/// Environment variable names are the namespace with ".DotNetCore" removed, giving
		/// "nCrunch.TestRuntime.RuntimeDataInspection.RdiSessionId" here and a name ending in
		/// ".RdiLogStateSize" on the next line.
		/// </summary>
		private static readonly string _sessionIdVariableName = $"{typeof(RdiSession).Namespace.Replace(".DotNetCore", "")}.RdiSessionId";
		private static readonly string _logStateSizeVariableName = $"{typeof(RdiSession).Namespace.Replace(".DotNetCore", "")}.{nameof(RdiLogState.RdiLogStateSize)}";

		private readonly RuntimeSharedMemory _sharedMemory;
		private readonly unsafe RdiLogState* _logState;
		private readonly string _logDirectory;
		private RuntimeSharedMemory _typeHandlingStrategyDictionaryMemory;
		private Dictionary<Type, ulong> _typeIdCache;

		private volatile RdiTypeHandlingStrategyDictionary _typeHandlingStrategyDictionary;

		public static int Version;
		
		public RollingMemoryMappedFileSet DataLog;
		public RollingMemoryMappedFileSet IndexChainLog;
		public PersistentMemoryMappedFile[] ScopeTableFilesByComponentMappingId;
		public PersistentMemoryMappedFile[] DataPointTableFilesByComponentMappingId;
		public RdiFieldLimits FieldLimits;
		public RdiStateMachineTracker StateMachineTracker;
		public readonly bool IsPrimary;
		public string SessionId;
		public readonly LightweightCache<string, RdiFilePointer> Cache;

		public static RuntimeSharedMemory CreateSharedLogState(string sessionId)
		{
			// The block size comes from the environment as decimal text. When the variable is
			// absent, null is returned, matching IsSupported. Int32.Parse throws on text that is
			// not a number.
			var stateMemSize = Win32.GetEnvironmentVariable(_logStateSizeVariableName);

			if (stateMemSize == null)
			{
				return null;
			}

			// The name combines the host process id and the session id, so every process of one
			// session opens the same state block.
			var uniqueName = $"NCrunch_{Win32.GetEnvironmentVariable(SharedMemoryExecutionDataRecorder.HostProcessIdEnvironmentVariableName)}_LogState_{sessionId}";
			return new RuntimeSharedMemory(uniqueName, Int32.Parse(stateMemSize));
		}

		public unsafe RdiSession(string sessionId, string logDirectory)
			:this(sessionId, null, logDirectory, null, new RdiStorageState(), RdiWriterPosition.Default, null)
		{
		}

		public static bool IsSupported()
		{
			return Win32.GetEnvironmentVariable(_logStateSizeVariableName) != null;
		}

		/// <summary>
		/// Needs _logState-&gt;TypeHandlingIndexSizeInMemory and SessionId to be set already,
		/// because they fix the shared block's size and name.
		/// </summary>
		private unsafe void prepareTypeHandlingStrategyDictionaries(IRdiTypeHandlingStrategyProvider typeHandlingStrategyProvider)
		{
			var strategyMemorySize = _logState->TypeHandlingIndexSizeInMemory;
			_typeHandlingStrategyDictionaryMemory = 
				new RuntimeSharedMemory($"NCrunch_{Win32.GetEnvironmentVariable(SharedMemoryExecutionDataRecorder.HostProcessIdEnvironmentVariableName)}_TypeHandlingStrategies_{SessionId}", strategyMemorySize);

			var memoryPosition = _typeHandlingStrategyDictionaryMemory.GetPointer(0);
			// The provider writes a dictionary only when the block holds none yet, meaning its
			// first int is not positive. Otherwise the existing dictionary is attached, so the
			// first process populates it and later ones share it.
			if (typeHandlingStrategyProvider != null && !RdiTypeHandlingStrategyDictionary.ExistsAtMemoryLocation(memoryPosition))
			{
				_typeHandlingStrategyDictionary = typeHandlingStrategyProvider.MapToDictionaryInMemory(memoryPosition);
			}
			else
			{
				_typeHandlingStrategyDictionary = new RdiTypeHandlingStrategyDictionary(memoryPosition);
			}
		}

		/// <summary>
		/// Builds a fresh snapshot of both logs' write positions on each read.
		/// </summary>
		public RdiWriterPosition WriterPosition => new RdiWriterPosition(DataLog.Position, IndexChainLog.Position);

		private unsafe void prepareNewSession(string logDirectory, RdiRuntimeConfig runtimeConfig, IRdiTypeHandlingStrategyProvider typeHandlingStrategyProvider, Dictionary<string, string> settingOverrides)
		{
			// Both logs get the same base file size from the config.
			_logState->DataLog.BaseFileMaxSize = _logState->IndexChain.BaseFileMaxSize = runtimeConfig.RdiLogFileSize;
			_logState->HighestComponentMappingId = runtimeConfig.ElementCounts.GetHighestComponentMappingId();
			_logState->HighestCoverageMarkerIndex = runtimeConfig.ElementCounts.GetHighestCoverageMarkerIndex();
			_logState->ElementCounts = runtimeConfig.ElementCounts.ElementCountByMappingId.Count;
			_logState->CacheSize = runtimeConfig.RdiCacheSize;
			_logState->TypeHandlingIndexSizeInMemory = typeHandlingStrategyProvider.GetDictionarySizeInMemory();

			// An override string for RestrictToString wins over the config value. bool.Parse
			// throws on text that is not a boolean.
			if (settingOverrides.TryGetValue($"{nameof(RdiRuntimeConfig.RestrictToString)}", out var restrictToString) && restrictToString != null)
			{
				_logState->RestrictToString = bool.Parse(restrictToString);
			}
			else
			{
				_logState->RestrictToString = runtimeConfig.RestrictToString;
			}

			// Counts are stored in the dictionary's enumeration order, so slot n holds the nth
			// pair rather than the entry for mapping id n. The shared block must have been sized
			// by RdiLogState.GetSize for at least this many entries.
			var elementCountIndex = 0;
			foreach (var elementCount in runtimeConfig.ElementCounts.ElementCountByMappingId)
			{
				RdiLogState.SetElementCount(_logState, elementCountIndex, elementCount.Value);
				elementCountIndex++;
			}
		}

		public static string GetScopeTableFileName(int componentMappingId)
		{
			return $"Scope{componentMappingId}.idx";
		}

		public static string GetDataPointTableFileName(int componentMappingId)
		{
			return $"DataPoint{componentMappingId}.idx";
		}

		private void prepareScopeTable(RdiRuntimeConfig config, int componentMappingId, int elementCount, Dictionary<string, string> settingOverrides)
		{
			// Paths join with a backslash; for example, component 5 gives logDirectory\Scope5.idx.
			var fileName = _logDirectory + "\\" + GetScopeTableFileName(componentMappingId);
			var fileExists = File.Exists(fileName);

			// The size is the entry count times 39 bytes, with a floor of 1. For example, 10
			// scopes give 390 bytes, and a component with zero scopes still gets a one-byte file.
			var fileSize = Math.Max((uint)(elementCount * RdiStructureSizes.RdiScopeTableEntrySize), 1);

			var file = new PersistentMemoryMappedFile(fileName, fileSize);

			ScopeTableFilesByComponentMappingId[componentMappingId] = file;

			// An existing file or a null config keeps the table as it is on disk, so settings only
			// go into a newly created table.
			if (config == null || fileExists)
			{
				return;
			}

			string methodDataLimit;
			settingOverrides.TryGetValue("MethodDataLimit", out methodDataLimit);
			// A missing MethodDataLimit override sets 0 and a missing EnableRdi override sets
			// null. Text that fails to parse throws.
			config.ScopeDataLimit.SetValueForTest(methodDataLimit == null ? 0 : UInt32.Parse(methodDataLimit));

			string enableRdi;
			settingOverrides.TryGetValue(nameof(RdiRuntimeConfig.EnableRdi), out enableRdi);
			config.EnableRdi.SetValueForTest(enableRdi == null ? null : bool.Parse(enableRdi));

			applyScopeSettingsToScopeTable(file, config.ScopeDataLimit, config.EnableRdi, componentMappingId, elementCount);
		}

		private unsafe void applyScopeSettingsToScopeTable(PersistentMemoryMappedFile scopeTable, RdiHierachicalSetting<uint> scopeDataLimit,RdiHierachicalSetting<bool?> enableRdiSettings, int mappingId, int scopeCount)
		{
			var scopePosition = (RdiScopeTableEntry*)scopeTable.GetPointer(0);

			// Scope ids are 1-based: id 1 writes the first entry, id n the nth, and scopeCount
			// entries are filled in order.
			for (uint relativeScopeInternalId = 1; relativeScopeInternalId <= scopeCount; relativeScopeInternalId++)
			{
				var methodDataLimitSetting = scopeDataLimit.GetValue(mappingId, relativeScopeInternalId);
				scopePosition->DataLimit = methodDataLimitSetting.Value;
				scopePosition->DataLimitSpecifiedBy = methodDataLimitSetting.SpecifiedBy;

				var enableRdiSetting = enableRdiSettings.GetValue(mappingId, relativeScopeInternalId);
				// A null EnableRdi value leaves inspection on for that scope.
				scopePosition->EnableRdi = enableRdiSetting.Value != null ? enableRdiSetting.Value.Value : true;

				scopePosition++;
			}
		}

		private unsafe void prepareDataPointTable(RdiRuntimeConfig config, int componentMappingId, int elementCount, Dictionary<string, string> settingOverrides)
		{
			var fileName = _logDirectory + "\\" + GetDataPointTableFileName(componentMappingId);
			var fileExists = File.Exists(fileName);

			var fileSize = Math.Max((uint)(elementCount * RdiStructureSizes.RdiDataPointTableEntrySize), 1);

			var file = new PersistentMemoryMappedFile(fileName, fileSize);

			DataPointTableFilesByComponentMappingId[componentMappingId] = file;

			if (config == null || fileExists)
			{
				return;
			}

			string stringLengthLimit;
			settingOverrides.TryGetValue(nameof(RdiRuntimeConfig.StringLengthLimit), out stringLengthLimit);
			config.StringLengthLimit.SetValueForTest(stringLengthLimit == null ? 0 : UInt32.Parse(stringLengthLimit));

			var dataPointPosition = (RdiDataPointTableEntry*)file.GetPointer(0);
			// Data point ids run from 1 to elementCount. Each entry records its outer scope's
			// transient id and the string length limit resolved for it; a missing
			// StringLengthLimit override gives 0.
			for (uint dataPointId = 1; dataPointId <= elementCount; dataPointId++)
			{
				dataPointPosition->OuterScopeTransientId = config.ScopeTransientIdMap.GetOuterScopeTransientIdForDataPoint(componentMappingId, dataPointId);
				
				var stringLengthSetting = config.StringLengthLimit.GetValue(componentMappingId, dataPointId);
				dataPointPosition->StringLengthLimit = stringLengthSetting.Value;
				dataPointPosition->StringLengthLimitSpecifiedBy = stringLengthSetting.SpecifiedBy;
				dataPointPosition++;
			}
		}

		/// <summary>
		/// Looks the type up under the lock, generates an id outside it, then stores under the lock
		/// again. Two threads may both generate an id for the same type, but the id depends only on
		/// the type's names, so both store the same value.
		/// </summary>
		private ulong resolveTypeId(Type type)
		{
			lock (_typeIdCache)
			{
				if (_typeIdCache.TryGetValue(type, out var typeId))
				{
					return typeId;
				}
			}

			var generatedTypeId = ReflectionTypeIdGenerator.GenerateTypeId(type);

			lock (_typeIdCache)
			{
				_typeIdCache[type] = generatedTypeId;
			}

			return generatedTypeId;
		}

		/// <summary>
		/// Primitive numerics, bool, char, string and any enum count as simple; decimal, DateTime
		/// and other structs do not.
		/// </summary>
		private bool isSimpleType(Type type)
		{
			return type == typeof(bool) || 
				type == typeof(byte) || type == typeof(sbyte) || 
				type == typeof(short) || type == typeof(ushort) || type == typeof(int) || 
				type == typeof(uint) || type == typeof(long) || type == typeof(ulong) ||  
				type == typeof(float) || type == typeof(double) || 
				type == typeof(char) || 
				type == typeof(string) ||
				type.GetTypeInfo().IsEnum;
		}

		/// <summary>
		/// value must not be null, because its runtime type is read. The order of checks decides
		/// the result. Simple types always get ToString, and blacklisted types always get the
		/// warning strategy, even when RestrictToString is off. Other types get ToString unless
		/// RestrictToString is on; then the shared dictionary decides, and unlisted types fall back
		/// to UseTypeName.
		/// </summary>
		public unsafe RdiTypeHandlingStrategy GetTypeHandlingStrategyForObject(object value)
		{
			var type = value.GetType();

			if (isSimpleType(type))
			{
				return RdiTypeHandlingStrategy.CallToString;
			}

			var typeId = resolveTypeId(type);

			if (RdiToStringBlacklist.TypeIsUnsupportedForToStringByRdi(typeId))
			{
				return RdiTypeHandlingStrategy.UseTypeNameAndWarnAboutToStringSideEffects;
			}

			if (!_logState->RestrictToString)
			{
				return RdiTypeHandlingStrategy.CallToString;
			}

			return _typeHandlingStrategyDictionary.GetHandlingStrategyForType(typeId);
		}

		/// <summary>
		/// Table arrays may hold null slots for mapping ids without files; those slots are skipped.
		/// </summary>
		public void CloseLogs()
		{
			DataLog.Dispose();
			IndexChainLog.Dispose();	
			_typeHandlingStrategyDictionaryMemory.Dispose();

			foreach (var tableFile in ScopeTableFilesByComponentMappingId)
			{
				tableFile?.Dispose();
			}

			foreach (var tableFile in DataPointTableFilesByComponentMappingId)
			{
				tableFile?.Dispose();
			}
		}
	}
}
