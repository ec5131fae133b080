/*
 * Carries a node's request for RDI structures it lacks, naming the client to ask, the test that
 * prompted it and the request id.
 */
using System;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.Grid;

namespace nCrunch.GridNode;

public class NodeRdiStructuresRequiredEvent(
    GridAddress applicableClientAddress,
    TestName contextualTest,
    RdiComponentStructureId[] requiredStructureIds,
    Guid requestId)
    : RoutedEvent
{
    public RdiComponentStructureId[] RequiredStructureIds { get; } = requiredStructureIds;

    public TestName ContextualTest { get; } = contextualTest;

    public Guid RequestId { get; } = requestId;

    public GridAddress ApplicableClientAddress { get; } = applicableClientAddress;
    /// <summary>
    /// Keys the event by client address rather than by request.
    /// </summary>
    public override object Key => ApplicableClientAddress;

    /// <summary>
    /// The summary lists only the component mapping ids, not the full structure ids.
    /// </summary>
    protected override string GetEventSummary()
    {
        return $"{RequestId} for structures: {RequiredStructureIds.Select(r => r.ComponentMappingId).JoinAsStrings(",")}";
    }
}
