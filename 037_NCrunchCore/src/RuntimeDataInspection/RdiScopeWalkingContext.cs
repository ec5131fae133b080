/*
 * Carries the state for walking one outer scope. The structure lookup, outer scope table entry,
 * position index and frame id are fixed at construction. The three Previous* properties stay at
 * their defaults until the walk sets them, which lets a step compare itself against the control
 * flow line, paths and record seen before it.
 */
using System.Collections.Generic;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class RdiScopeWalkingContext
    {
        public RdiScopeWalkingContext(Dictionary<int, RdiComponentStructure> structuresByComponentMappingId, RdiScopeTableEntry scopeTableEntry, RdiOuterScopePositionIndex outerScopePositionIndex, RdiScopeFrameIdentifier outerScopeFrameId)
        {
            StructuresByComponentMappingId = structuresByComponentMappingId;
            OuterScopeTableEntry = scopeTableEntry;
            OuterScopePositionIndex = outerScopePositionIndex;
            OuterScopeFrameId = outerScopeFrameId;
        }

        public RdiScopeFrameIdentifier OuterScopeFrameId { get; }

        public Dictionary<int, RdiComponentStructure> StructuresByComponentMappingId { get; }

        public RdiScopeTableEntry OuterScopeTableEntry { get; }

        public RdiOuterScopePositionIndex OuterScopePositionIndex { get; }

        /// <summary>
        /// These settable members are the only mutable state, and the context does not set them
        /// itself.
        /// </summary>
        public RdiControlFlowLineDurableId PreviousControlFlowLine { get; set; }

        public List<RdiControlFlowPath> PreviousControlFlowPaths { get; set; }

        public BufferedRdiControlFlowLineRecord PreviousControlFlowLineRecord { get; set; }
    }
}
