using System;
using System.Collections.Generic;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	/// <summary>
	/// What the engine tells a test process about recording runtime data: log sizes, limits and the
	/// element counts of every component in the process.
	/// </summary>
	[Serializable]
	public class RdiRuntimeConfig
	{
		public uint RdiLogFileSize;
		public uint RdiCacheSize;
		public bool RestrictToString;
		public string StorageStateRootPath;
		public RdiHierachicalSetting<uint> ScopeDataLimit;
		public RdiHierachicalSetting<uint> StringLengthLimit;
		public RdiHierachicalSetting<bool?> EnableRdi;
		public ComponentElementCounts ElementCounts;
		public RdiScopeTransientIdMap ScopeTransientIdMap;
	}

	/// <summary>
	/// A setting given per component, per test and per element (scope or data point). The most
	/// specific value wins: inline comment, then test attribute, then component configuration. A
	/// test value equal to the type's default (0 or null) counts as not given.
	/// </summary>
	[Serializable]
	public class RdiHierachicalSetting<TSettingType>
	{
		private readonly TSettingType[] _componentValues;
		private readonly bool[] _componentValueIsSet;
		private readonly Dictionary<ulong, TSettingType> _inlineElementValues = new Dictionary<ulong, TSettingType>();
		private TSettingType _testValue;

		public RdiHierachicalSetting(int maxComponentMappingId)
		{
			_componentValues = new TSettingType[maxComponentMappingId + 1];
			_componentValueIsSet = new bool[maxComponentMappingId + 1];
		}

		public void SetValueForComponent(int componentMappingId, TSettingType value)
		{
			_componentValues[componentMappingId] = value;
			_componentValueIsSet[componentMappingId] = true;
		}

		public void SetValueForInlineElement(int componentMappingId, uint elementTransientId, TSettingType value)
		{
			_inlineElementValues[getElementKey(componentMappingId, elementTransientId)] = value;
		}

		public void SetValueForTest(TSettingType value)
		{
			_testValue = value;
		}

		public RdiSettingValue<TSettingType> GetValue(int componentMappingId, uint elementTransientId)
		{
			TSettingType value;
			if (_inlineElementValues.TryGetValue(getElementKey(componentMappingId, elementTransientId), out value))
				return new RdiSettingValue<TSettingType> { Value = value, SpecifiedBy = RdiSettingSpecifier.InlineComment };

			if (!EqualityComparer<TSettingType>.Default.Equals(_testValue, default(TSettingType)))
				return new RdiSettingValue<TSettingType> { Value = _testValue, SpecifiedBy = RdiSettingSpecifier.TestAttribute };

			if (componentMappingId < _componentValueIsSet.Length && _componentValueIsSet[componentMappingId])
				return new RdiSettingValue<TSettingType> { Value = _componentValues[componentMappingId], SpecifiedBy = RdiSettingSpecifier.ConfigSetting };

			return new RdiSettingValue<TSettingType> { SpecifiedBy = RdiSettingSpecifier.None };
		}

		private static ulong getElementKey(int componentMappingId, uint elementTransientId)
		{
			return ((ulong)(uint)componentMappingId << 32) | elementTransientId;
		}
	}

	/// <summary>
	/// Scope, data point and coverage marker counts of each component, keyed by mapping id.
	/// </summary>
	[Serializable]
	public class ComponentElementCounts
	{
		public Dictionary<int, RdiComponentElementCount> ElementCountByMappingId;

		public ComponentElementCounts(Dictionary<int, RdiComponentElementCount> elementCountByMappingId)
		{
			ElementCountByMappingId = elementCountByMappingId;
		}

		public int GetHighestComponentMappingId()
		{
			var highest = 0;
			foreach (var componentMappingId in ElementCountByMappingId.Keys)
				highest = Math.Max(highest, componentMappingId);
			return highest;
		}

		/// <summary>
		/// Coverage markers are indexed from zero, so this is one less than the largest count.
		/// </summary>
		public int GetHighestCoverageMarkerIndex()
		{
			var highest = 0;
			foreach (var elementCount in ElementCountByMappingId.Values)
				highest = Math.Max(highest, elementCount.CoverageMarkerCount - 1);
			return highest;
		}
	}

	/// <summary>
	/// For each data point, the transient id of the outermost scope (method) that holds it.
	/// </summary>
	[Serializable]
	public class RdiScopeTransientIdMap
	{
		private readonly Dictionary<int, uint[]> _outerScopeTransientIdsByDataPoint = new Dictionary<int, uint[]>();

		public RdiScopeTransientIdMap(ComponentElementCounts elementCounts)
		{
			// Data point ids start at 1, so each array has one slot more than the count.
			foreach (var elementCount in elementCounts.ElementCountByMappingId.Values)
				_outerScopeTransientIdsByDataPoint[elementCount.ComponentMappingId] = new uint[elementCount.DataPointCount + 1];
		}

		public void SetOuterScopeTransientIdForDataPoint(int componentMappingId, uint dataPointTransientId, uint outerScopeTransientId)
		{
			_outerScopeTransientIdsByDataPoint[componentMappingId][dataPointTransientId] = outerScopeTransientId;
		}

		public uint GetOuterScopeTransientIdForDataPoint(int componentMappingId, uint dataPointTransientId)
		{
			uint[] outerScopeTransientIds;
			if (_outerScopeTransientIdsByDataPoint.TryGetValue(componentMappingId, out outerScopeTransientIds) && dataPointTransientId < outerScopeTransientIds.Length)
				return outerScopeTransientIds[dataPointTransientId];
			return 0;
		}
	}
}
