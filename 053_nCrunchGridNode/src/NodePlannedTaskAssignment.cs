/*
 * Records which client a planned task, identified by its id, belongs to and how many threads it
 * needs.
 */
using System;
using nCrunch.Core.Grid;

namespace nCrunch.GridNode;

public class NodePlannedTaskAssignment(GridAddress client, Guid plannedTaskId, uint requiredThreads)
{
    
    public GridAddress Client { get; } = client;
    
    public Guid PlannedTaskId { get; } = plannedTaskId;

    public uint RequiredThreads { get; } = requiredThreads;
}
