/*
 * Serializable instructions a client sends for a node lane to carry out. A base class carries the
 * task id, lane, target component, resources and log verbosity, and two derived kinds add build
 * options or the tests to run. Every property has a private setter and is assigned only in a
 * constructor. The arrays and dictionary are stored as given, without copying.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Core.Processing;
using nCrunch.TestExecution;

namespace nCrunch.Core.Grid.Messages
{
    /// <summary>
    /// A task a client hands to a grid node lane (here: an analysis of the component), with the
    /// resources it uses and the log verbosity the client wants from it.
    /// </summary>
    [Serializable]
    public class NodeTaskInstruction
    {
        /// <summary>
        /// All five values are stored unchanged, with no null or range checks; derived instructions
        /// pass their shared values through here.
        /// </summary>
        public NodeTaskInstruction(Guid taskId, int laneId, ComponentUniqueName targetComponent, ResourceUsageStamp resourcesUsed, LogVerbosity logVerbosity)
        {
            TaskId = taskId;
            LaneId = laneId;
            TargetComponent = targetComponent;
            ResourcesUsed = resourcesUsed;
            LogVerbosity = logVerbosity;
        }

        public Guid TaskId { get; private set; }
        public int LaneId { get; private set; }
        public ComponentUniqueName TargetComponent { get; private set; }
        public ResourceUsageStamp ResourcesUsed { get; private set; }
        public LogVerbosity LogVerbosity { get; private set; }

        /// <summary>
        /// Joins type name, task id and target component with colons, e.g.
        /// NodeBuildInstruction:&lt;guid&gt;:&lt;component&gt;. The derived instructions inherit
        /// this, so their extra fields never show in the text.
        /// </summary>
        public override string ToString()
        {
            return GetType().Name + ":" + TaskId + ":" + TargetComponent;
        }
    }

    /// <summary>
    /// The build form of a task. It adds to the base only the flag saying whether the coverage
    /// report structure is to be extracted.
    /// </summary>
    [Serializable]
    public class NodeBuildInstruction : NodeTaskInstruction
    {
        public NodeBuildInstruction(Guid taskId, int laneId, ComponentUniqueName targetComponent, ResourceUsageStamp resourcesUsed, bool extractCoverageReportStructure, LogVerbosity logVerbosity)
            : base(taskId, laneId, targetComponent, resourcesUsed, logVerbosity)
        {
            ExtractCoverageReportStructure = extractCoverageReportStructure;
        }

        public bool ExtractCoverageReportStructure { get; private set; }
    }

    /// <summary>
    /// Tests to run in one task runner process; a new-process tag asks for a process of its own.
    /// </summary>
    [Serializable]
    public class NodeRunTestsInstruction : NodeTaskInstruction
    {
        /// <summary>
        /// Task id, lane, target component, resources and verbosity go to the base. The remaining
        /// arguments are kept here exactly as passed.
        /// </summary>
        public NodeRunTestsInstruction(Guid taskId, int laneId, ComponentUniqueName targetComponent, PendingTest[] testsToRun, Guid? newProcessTag, bool containsHighPriorityTests, string testFrameworkName,
            ResourceUsageStamp resourcesUsed, Dictionary<int, MappingItemCounts> mappingItemCountsByComponentId, LogVerbosity logVerbosity, uint threadCount)
            : base(taskId, laneId, targetComponent, resourcesUsed, logVerbosity)
        {
            TestsToRun = testsToRun;
            NewProcessTag = newProcessTag;
            ContainsHighPriorityTests = containsHighPriorityTests;
            TestFrameworkName = testFrameworkName;
            MappingItemCountsByComponentId = mappingItemCountsByComponentId;
            ThreadCount = threadCount;
        }

        /// <summary>
        /// The array is shared with the caller, so later changes to its elements show through this
        /// instruction.
        /// </summary>
        public PendingTest[] TestsToRun { get; private set; }
        public Guid? NewProcessTag { get; private set; }
        public bool ContainsHighPriorityTests { get; private set; }
        public string TestFrameworkName { get; private set; }
        /// <summary>
        /// Keyed by an integer component id, so counts for components other than TargetComponent
        /// can travel too.
        /// </summary>
        public Dictionary<int, MappingItemCounts> MappingItemCountsByComponentId { get; private set; }
        /// <summary>
        /// Unsigned, so a thread count can never be negative.
        /// </summary>
        public uint ThreadCount { get; private set; }
    }
}
