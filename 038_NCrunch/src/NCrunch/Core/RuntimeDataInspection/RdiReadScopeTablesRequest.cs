/*
 * Serializable request naming an RDI storage and the component mapping ids whose scope tables are
 * wanted. The response returns each scope table file's raw bytes keyed by component mapping id.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Core.RuntimeDataInspection
{
  [Serializable]
  public class RdiReadScopeTablesRequest
  {
    public RdiReadScopeTablesRequest(Guid requestId, string rdiStorageId, int[] componentMappingIds)
    {
      RequestId = requestId;
      RdiStorageId = rdiStorageId;
      ComponentMappingIds = componentMappingIds;
    }

    public Guid RequestId { get; }
    public string RdiStorageId { get; }
    public int[] ComponentMappingIds { get; }
  }

  [Serializable]
  public class RdiReadScopeTablesResponse
  {
    public RdiReadScopeTablesResponse(Dictionary<int, byte[]> scopeTableFileContentByComponentMappingId)
    {
      ScopeTableFileContentByComponentMappingId = scopeTableFileContentByComponentMappingId;
    }

    public Dictionary<int, byte[]> ScopeTableFileContentByComponentMappingId { get; }
  }
}
