namespace nCrunch.Compiler.RuntimeDataInspection
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using nCrunch.Common.Serialization;

    /// <summary>
    /// Provides a self-serializable two-way index on the <see cref="RdiDataPoint"/> structure.
    /// </summary>
    /// <seealso cref="ISelfSerializable" />
    public partial class RdiDataPointIndex : ISelfSerializable
    {
        /// <summary>
        /// Returns an enumerable collection of data points located within a given range of marked scope indexes.
        /// </summary>
        /// <param name="firstScopeId">The first scope identifier of the range.</param>
        /// <param name="endScopeId">The scope identifier following the last one of the range.</param>
        /// <returns>An enumerable collection of the data points.</returns>
        public IEnumerable<MarkedRdiElement<RdiDataPoint>> GetDataPointsInMarkedScopes(int firstScopeId, int endScopeId)
        {
            // Clamping lets callers pass an end past the last scope; a range with first at or
            // beyond the end yields nothing.
            endScopeId = Math.Min(endScopeId, bufferData.Length);
            for (var scopeId = firstScopeId; scopeId < endScopeId; scopeId++)
            {
                var elementPosition = bufferData[scopeId].FirstElementPosition;
                // Position zero ends a chain, so storage slots start at one and a scope with first
                // position zero has no data points.
                while (elementPosition > 0)
                {
                    var storageData = bufferStorage[elementPosition];
                    // Each point is tagged with the scope it came from so callers can tell ranges
                    // apart.
                    yield return new MarkedRdiElement<RdiDataPoint>(storageData.Element, scopeId);
                    elementPosition = storageData.NextElementPosition;
                }
            }
        }

        /// <summary>
        /// Returns an enumerable collection of data points located within a given scope index.
        /// </summary>
        /// <param name="scopeId">The scope identifier.</param>
        /// <returns>An enumerable collection of the data points.</returns>
        public IEnumerable<RdiDataPoint> GetDataPointsInScope(int scopeId)
        {
            // Scopes past the buffer have no recorded data points and yield an empty sequence
            // rather than failing.
            if (scopeId >= bufferData.Length)
            {
                yield break;
            }

            var elementPosition = bufferData[scopeId].FirstElementPosition;
            while (elementPosition > 0)
            {
                var storageData = bufferStorage[elementPosition];
                yield return storageData.Element;
                elementPosition = storageData.NextElementPosition;
            }
        }

        /// <summary>
        /// Returns an enumerable collection of all elements contained in the data point index.
        /// </summary>
        /// <returns>An enumerable collection of the data points.</returns>
        public IEnumerable<RdiDataPoint> GetDataPoints()
        {
            // Storage is one-based, so positions run from one through Count inclusive; for Count 3
            // this reads slots 1, 2 and 3.
            for (var position = 1; position <= this.Count; position++)
            {
                yield return bufferStorage[position].Element;
            }
        }
    }
}
