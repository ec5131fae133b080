/*
 * Serializable request for the raw scope table file bytes of several components in one RDI store.
 * The response maps each component mapping id to those bytes.
 */
using System;

namespace nCrunch.Core.RuntimeDataInspection
{
    [Serializable]
    public class RdiReadScopeTablesRequest
    {
        public RdiReadScopeTablesRequest(Guid requestId, String rdiStorageId, Int32[] componentMappingIds)
        {
            RequestId = requestId;
            RdiStorageId = rdiStorageId;
            ComponentMappingIds = componentMappingIds;
        }

        public Guid RequestId { get; }

        public string RdiStorageId { get; }

        public Int32[] ComponentMappingIds { get; }
    }

    [Serializable]
    public class RdiReadScopeTablesResponse
    {
        /// <summary>
        /// Holds the given dictionary reference as it is.
        /// </summary>
        public RdiReadScopeTablesResponse(System.Collections.Generic.Dictionary<Int32, Byte[]> scopeTableFileContentByComponentMappingId)
        {
            ScopeTableFileContentByComponentMappingId = scopeTableFileContentByComponentMappingId;
        }

        public System.Collections.Generic.Dictionary<Int32, Byte[]> ScopeTableFileContentByComponentMappingId { get; }
    }
}
