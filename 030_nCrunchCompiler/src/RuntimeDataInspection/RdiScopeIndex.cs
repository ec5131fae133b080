namespace nCrunch.Compiler.RuntimeDataInspection
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using nCrunch.Common.Serialization;

    /// <summary>
    /// Provides a self-serializable two-way index on the <see cref="RdiScope"/> structure.
    /// </summary>
    /// <seealso cref="ISelfSerializable" />
    public partial class RdiScopeIndex : ISelfSerializable
    {
        /// <summary>
        /// Returns an enumerable collection of scopes located within a given range of marked elements.
        /// </summary>
        /// <param name="firstParentScopeId">The first parent scope identifier of the range.</param>
        /// <param name="endParentScopeId">The parent scope identifier following the last one of the range.</param>
        /// <returns>An enumerable collection of the scopes.</returns>
        public IEnumerable<MarkedRdiElement<RdiScope>> GetScopesInMarkedElements(int firstParentScopeId, int endParentScopeId)
        {
            // A start beyond the buffer yields nothing, so the loop never indexes out of range.
            if (firstParentScopeId >= bufferData.Length)
            {
                yield break;
            }

            // Clamping lets callers pass an end beyond the known parents; with length 5 and end 9
            // the loop stops after parent 4.
            endParentScopeId = Math.Min(endParentScopeId, bufferData.Length);
            for (var parentScopeId = firstParentScopeId; parentScopeId < endParentScopeId; parentScopeId++)
            {
                var elementPosition = bufferData[parentScopeId].FirstElementPosition;
                // Position zero marks the end of a parent's chain, so storage slot zero is never
                // an element and an empty parent yields nothing.
                while (elementPosition > 0)
                {
                    var storageData = bufferStorage[elementPosition];
                    // The parent identifier travels with each scope because a range spans several
                    // parents.
                    yield return new MarkedRdiElement<RdiScope>(storageData.Element, parentScopeId);
                    elementPosition = storageData.NextElementPosition;
                }
            }
        }

        /// <summary>
        /// Returns an enumerable collection of scopes located within a given element.
        /// </summary>
        /// <param name="parentScopeId">The parent scope identifier.</param>
        /// <returns>An enumerable collection of the scopes.</returns>
        public IEnumerable<RdiScope> GetScopesInElement(int parentScopeId)
        {
            // Parents beyond the buffer have no child scopes, giving an empty sequence instead of
            // an index error.
            if (parentScopeId >= bufferData.Length)
            {
                yield break;
            }

            var elementPosition = bufferData[parentScopeId].FirstElementPosition;
            while (elementPosition > 0)
            {
                var storageData = bufferStorage[elementPosition];
                yield return storageData.Element;
                elementPosition = storageData.NextElementPosition;
            }
        }

        /// <summary>
        /// Returns an enumerable collection of all scopes from this scope index.
        /// </summary>
        /// <returns>An enumerable collection of the scopes.</returns>
        public IEnumerable<RdiScope> GetScopes()
        {
            // Storage is one-based, with slot zero reserved as the chain terminator, so the loop
            // covers one through Count inclusive.
            for (var position = 1; position <= this.Count; position++)
            {
                yield return bufferStorage[position].Element;
            }
        }
    }
}
