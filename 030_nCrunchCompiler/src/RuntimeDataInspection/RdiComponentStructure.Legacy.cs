namespace nCrunch.Compiler.RuntimeDataInspection
{
	using System;
	using System.Collections.Generic;
	using nCrunch.Common.Serialization;

	/// <summary>
	/// A part of the RDI structure describing a certain named code component.
	/// </summary>
	/// <remarks>
	/// For example, a method, or a lambda, or a local function.
	/// </remarks>
	[Serializable]
	public partial class RdiComponentStructure
	{
		/// <summary>
		/// Returns a subset of the data points contained in exactly the given scope.
		/// </summary>
		/// <param name="scopeTransientId">The transient identifier of the scope.</param>
		/// <returns>An enumerable sequence of the data points local to the given scope.</returns>
		public IEnumerable<RdiDataPoint> GetDataPointsOfScope(uint scopeTransientId)
		{
			// The scope lookup is built lazily on first use and reused by later calls.
			if (firstDataPointIdByScope == null)
			{
				BuildFirstDataPointIdByScope();
			}

			uint dataPointId;
			// A scope with no recorded data points yields an empty sequence.
			if (!firstDataPointIdByScope.TryGetValue(scopeTransientId, out dataPointId))
			{
				yield break;
			}

			while (DataPoints.IsValidTransientId(dataPointId))
			{
				var dataPoint = DataPoints.GetElementByTransientId(dataPointId);
				// Data points are laid out so a scope and its nested scopes are contiguous;
				// leaving that subtree ends the walk.
				if (!IsScopeWithin(dataPoint.ScopeTransientId, scopeTransientId))
				{
					yield break;
				}

				// Points of nested scopes are skipped but do not stop the scan.
				if (dataPoint.ScopeTransientId == scopeTransientId)
				{
					yield return dataPoint;
				}

				dataPointId++;
			}
		}
	}
}
