/*
 * Read-only bundle of the limits a queue search works under: thread counts, lane, resources
 * already in use, capabilities, a test selector and an optional task predicate. The first
 * constructor takes explicit non-time-critical capacity, a stretch flag and resources in use. The
 * second sets non-time-critical capacity equal to MaxThreads, clears the stretch flag, uses
 * ResourceUsageStamp.Empty and adds an inclusion filter.
 */
using System;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Core.Grid;
using nCrunch.Core.Processing;
using nCrunch.TestExecution;

namespace nCrunch.Client.Processing
{
	public class QueueTaskSearchConditions
	{
		public readonly int MaxThreads;
		public readonly int MaxNonTimeCriticalThreadsAvailable;
		public readonly bool StretchTargetsOnly;
		public readonly GridNodeLane GridNodeLane;
		public readonly ResourceUsageStamp ResourcesAlreadyInUse;
		public readonly CapabilitySet AvailableCapabilities;
		public readonly SelectorNode TestFilter;
		public readonly Func<LocalProcessingTask, bool> TasksToIncludeFilter;

		public QueueTaskSearchConditions( int maxNonTimeCriticalThreadsAvailable, bool stretchTargetsOnly, GridNodeLane gridNodeLane, ResourceUsageStamp resourcesAlreadyInUse, CapabilitySet availableCapabilities, SelectorNode testFilter, int maxThreads )
		{
			MaxNonTimeCriticalThreadsAvailable = maxNonTimeCriticalThreadsAvailable;
			StretchTargetsOnly = stretchTargetsOnly;
			GridNodeLane = gridNodeLane;
			ResourcesAlreadyInUse = resourcesAlreadyInUse;
			AvailableCapabilities = availableCapabilities;
			TestFilter = testFilter;
			MaxThreads = maxThreads;
			// This constructor leaves the inclusion filter null, so readers of
			// TasksToIncludeFilter have to allow for it being absent.
			TasksToIncludeFilter = null;
		}

		public QueueTaskSearchConditions( GridNodeLane gridNodeLane, CapabilitySet availableCapabilities, SelectorNode testFilter, Func<LocalProcessingTask, bool> tasksToIncludeFilter, int maxThreads )
		{
			// Example: maxThreads 4 sets both MaxThreads and MaxNonTimeCriticalThreadsAvailable to
			// 4, so every thread counts as available for non-time-critical work.
			MaxNonTimeCriticalThreadsAvailable = maxThreads;
			StretchTargetsOnly = false;
			GridNodeLane = gridNodeLane;
			ResourcesAlreadyInUse = ResourceUsageStamp.Empty;
			AvailableCapabilities = availableCapabilities;
			TestFilter = testFilter;
			MaxThreads = maxThreads;
			TasksToIncludeFilter = tasksToIncludeFilter;
		}

		public override string ToString()
		{
			// GridNodeLane is dereferenced here, so a null lane makes ToString throw.
			return GridNodeLane.ToString();
		}
	}
}
