/*
 * Builds one execution task from pipeline groups. TryAddTestGroup first asks the bracket to accept
 * a group. Unless forced, it then refuses groups whose grouping hash, framework, debugger use,
 * isolation tag, capabilities, resources or target node differ, or whose priority strays too far
 * from the running average, or that would overrun the bracket's time limit. Accepted groups update
 * running totals (average value, expected time, risk and test count), which RemoveTestGroup
 * unwinds and CalculateTaskPriority turns into a task priority. Filter results are cached, and the
 * cache is cleared whenever membership changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Grid;
using nCrunch.Client.Model;
using nCrunch.Client.Model.TestSelectorExpressions;
using static nCrunch.Client.Model.TestSelectorExpressions.Nodes;
using nCrunch.Client.Processing;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Core.Grid;
using nCrunch.Core.Processing;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;

namespace nCrunch.Client.TestPipeline
{
	public class PipelinedTestSet
	{
		/// <summary>
		/// Largest gap allowed between a group's priority and the set's average value before the
		/// group is refused.
		/// </summary>
		public const int ValueTolerance = 90;

		private readonly IBracket _bracket;

		/// <summary>
		/// Fixture of the most recently added group, and whether its setup takes at least a quarter
		/// of the set's expected time. Together these let more groups of a slow-setup fixture join
		/// past the value and time limits.
		/// </summary>
		private TestName _lastFixtureName;
		private bool _lastFixtureIsSlowSetup;
		private bool _usesDebugger;
		private ResourceUsageStamp _resourcesUsed;
		/// <summary>
		/// Built on the first call to GetResourcesUsed and reused after that.
		/// </summary>
		private ResourceUsageStamp _adjustedResourcesUsed;
		private CapabilitySet _requiredCapabilities;
		private bool _allowTestsToRunInParallelWithThemselves;
		private ulong _groupingHash;
		/// <summary>
		/// Running average of member group priorities, kept through AverageHelper's add and remove
		/// calls.
		/// </summary>
		private int _totalValue;
		private IList<TestPipelineGroup> _testGroups = new List<TestPipelineGroup>();	
		private TimeSpan _totalExpectedExecutionTime = TimeSpan.Zero;
		private string _isolationTag = string.Empty;
		private GridNodeId _nodeToExecuteOn;		
		/// <summary>
		/// Caches MatchesFilter results per selector node; it is cleared when groups are added,
		/// removed or split out.
		/// </summary>
		private readonly IDictionary<SelectorNode, bool> _filterMatchCache = new Dictionary<SelectorNode, bool>();
		private int _taskPriority;

		public PipelinedTestSet(IBracket bracket, bool allowTestsToRunInParallelWithThemselves)
		{
			_allowTestsToRunInParallelWithThemselves = allowTestsToRunInParallelWithThemselves;
			_bracket = bracket;
		}

		/// <summary>
		/// Returns false if the bracket refuses the group or a compatibility check fails. The force
		/// flag skips the compatibility checks but still asks the bracket.
		/// </summary>
		public bool TryAddTestGroup(TestPipelineGroup testGroup, bool force)
		{
			if (!_bracket.TryAcceptTests(testGroup, force))
				return false;

			TestName newFixtureName = testGroup.TestFixtureName;
			TimeSpan newFixtureExecutionTime = testGroup.ExpectedFixtureExecutionTime;
			TimeSpan newTotalExecutionTime = _totalExpectedExecutionTime + testGroup.ExpectedExecutionTime;

			// Fixture setup time is counted once for each run of consecutive groups from the same
			// fixture. With a total of 10s and a 2s group, a new fixture with 3s setup gives 15s,
			// while the same fixture gives 12s.
			if (_lastFixtureName != newFixtureName)
				newTotalExecutionTime += newFixtureExecutionTime;

			// A group entering an empty set skips every check, and its hash, framework, debugger,
			// isolation, capability and node values become the ones later groups must match.
			if (TaskContainsTests && !force)
			{
				if (testGroup.TaskGroupingHash != _groupingHash)
					return false;

				if (testGroup.TestFrameworkName != TestFrameworkName)
					return false;

				if (testGroup.UsesDebugger != _usesDebugger)
					return false;

				if (testGroup.IsolationTag != _isolationTag)
					return false;

				// When the set's capability or resource value is null, that comparison is skipped.
				if (_requiredCapabilities != null && testGroup.RequiredCapabilities != _requiredCapabilities)
					return false;

				if (_resourcesUsed != null && testGroup.ResourcesUsed != _resourcesUsed)
					return false;

				if (testGroup.NodeToExecuteOn != _nodeToExecuteOn)
					return false;

				if (!_usesDebugger)
				{
					// Another group of the last fixture is let through when that fixture's setup
					// is slow, which keeps such groups together even past the value and time
					// limits.
					if (!(_lastFixtureName == newFixtureName && _lastFixtureIsSlowSetup))
					{
						// Absolute difference: an average of 500 and a priority of 620 differ by
						// 120, which exceeds 90, so the group is refused.
						if (Math.Max(_totalValue, testGroup.Priority) - Math.Min(_totalValue, testGroup.Priority) > ValueTolerance)
							return false;

						if (newTotalExecutionTime >= _bracket.MaxTotalExecutionTime)
							return false;
					}
				}
			}

			TestFrameworkName = testGroup.TestFrameworkName;
			_totalExpectedExecutionTime = newTotalExecutionTime;
			// Setup counts as slow when the new fixture's setup is at least 25% of the new total;
			// the Ticks check avoids dividing by zero.
			_lastFixtureIsSlowSetup = _totalExpectedExecutionTime.Ticks > 0 && (double)newFixtureExecutionTime.Ticks / _totalExpectedExecutionTime.Ticks >= 0.25;
			_lastFixtureName = newFixtureName;
			_usesDebugger = testGroup.UsesDebugger;
			_isolationTag = testGroup.IsolationTag;
			_requiredCapabilities = testGroup.RequiredCapabilities;
			_groupingHash = testGroup.TaskGroupingHash;
			_nodeToExecuteOn = testGroup.NodeToExecuteOn;
			// The count is read before the group is appended, so the average covers the earlier
			// members plus this one.
			_totalValue = AverageHelper.AddToAverage(testGroup.Priority, _totalValue, _testGroups.Count);
			ThreadCount = testGroup.ThreadCount;

			// Only the first group's resources are kept; unless forced, later groups had to match
			// them above.
			if (_resourcesUsed == null)
				_resourcesUsed = testGroup.ResourcesUsed;

			CalculateTaskPriority();

			// A debugger set is always a stretch target. Otherwise only high-priority groups
			// update the flag, setting it when none of their tests can run locally or on the grid.
			if (_usesDebugger)
				IsStretchTarget = true;
			else if (testGroup.ExecuteWithHighPriority)
				IsStretchTarget = !checkCanExecuteAnyTestUsingGrid(testGroup, _nodeToExecuteOn);

			RiskContribution += testGroup.RiskContribution;
			TestCount += testGroup.Tests.Count;
				
			_testGroups.Add(testGroup);
			_filterMatchCache.Clear();
			return true;
		}

		public Action OnPriorityChanged { get; set; }

		/// <summary>
		/// Adds the average value to a base-1.16 log of expected seconds: 60s gives
		/// log(61)/log(1.16) ≈ 27. Throughput mode adds four times that term plus 1000 per
		/// exclusive resource; the other mode subtracts it. Half the group count, capped at 150, is
		/// then added.
		/// </summary>
		public void CalculateTaskPriority()
		{
			int originalPriority = _taskPriority;

			int executionTimePriority = (int)Math.Log(TotalExpectedExecutionTime.TotalSeconds + 1, 1.16);

			if (ServiceLocator.Get<ClientSettings>().PipelineOptimisationPriority.Get() == PipelineOptimisationPriority.Throughput)
			{
				_taskPriority = _totalValue + executionTimePriority * 4;

				if (_resourcesUsed != null)
					_taskPriority += _resourcesUsed.ExclusivelyUsedResources.Length * 1000;
			}
			else
				_taskPriority = _totalValue - executionTimePriority;

			_taskPriority += Math.Min(TestGroups.Count / 2, 150);

			// Listeners fire only when the priority actually changed.
			if (_taskPriority != originalPriority && OnPriorityChanged != null)
				OnPriorityChanged();
		}

		/// <summary>
		/// Returns true when local processing is allowed. Otherwise it returns false for sets bound
		/// to the local node, and true when any active node can run any test in the group.
		/// </summary>
		private bool checkCanExecuteAnyTestUsingGrid(TestPipelineGroup testGroup, GridNodeId nodeToExecuteOn)
		{
			var grid = ServiceLocator.Get<IGridClient>();

			if (grid.IsLocalProcessingAllowed())
				return true;

			if (nodeToExecuteOn == GridNodeId.Local)
				return false;

			foreach (ClientNode node in grid.GetActiveNodes())
			{
				foreach (ModelTest model in testGroup.Tests)
					if (grid.CheckTestCanBeExecutedByNode(node.Description.Id, model))
						return true;
			}

			return false;
		}

		/// <summary>
		/// Removing the last group resets the running totals but keeps the hash, framework,
		/// debugger and other values from earlier adds.
		/// </summary>
		public void RemoveTestGroup(TestPipelineGroup testGroup)
		{
			_testGroups.Remove(testGroup);
			_filterMatchCache.Clear();

			if (_testGroups.Count == 0)
			{
				RiskContribution = 0;
				_totalExpectedExecutionTime = TimeSpan.Zero;
				_totalValue = 0;
				TestCount = 0;
				return;
			}

			RiskContribution -= testGroup.RiskContribution;

			// Fixture setup time is subtracted only when no remaining group shares that fixture.
			if (!_testGroups.Any(t => t.TestFixtureName == testGroup.TestFixtureName))
				_totalExpectedExecutionTime -= testGroup.ExpectedFixtureExecutionTime;

			_totalExpectedExecutionTime -= testGroup.ExpectedExecutionTime;
			// Count + 1 is the membership before removal, which matches how the average was built.
			_totalValue = AverageHelper.RemoveFromAverage(testGroup.Priority, _totalValue, _testGroups.Count + 1);

			TestCount -= testGroup.Tests.Count;
			CalculateTaskPriority();
		}

		public IList<TestPipelineGroup> TestGroups
		{
			get { return _testGroups; }
		}

		/// <summary>
		/// A null filter matches every set.
		/// </summary>
		public bool MatchesFilter(SelectorNode filter)
		{
			if (filter == null)
				return true;

			bool result;
			if (_filterMatchCache.TryGetValue(filter, out result))
				return result;

			result = _testGroups.Any(testGroup => isMatch(filter, testGroup));
			_filterMatchCache[filter] = result;
			return result;
		}

		/// <summary>
		/// An atomic fixture matches only if every test matches; otherwise one matching test is
		/// enough.
		/// </summary>
		private bool isMatch(SelectorNode filter, TestPipelineGroup group)
		{
			if (group.Tests.First().DiscoveryData.FixtureIsAtomic)
				return group.Tests.All(test => filter.Evaluate(test));

			return group.Tests.Any(test => filter.Evaluate(test));
		}

		private bool allTestsInSetMatchFilter(SelectorNode filter)
		{
			return _testGroups.All(group => group.Tests.All(test => filter.Evaluate(test)));
		}

		public int TestCount { get; private set; }

		/// <summary>
		/// Moves the non-matching tests into a new set that shares this bracket and returns it, or
		/// returns null when nothing needs moving. Groups with no matching tests move whole. Mixed
		/// groups are cloned: the clone keeps the non-matching tests and the original keeps the
		/// matching ones. A mixed atomic fixture cannot be split and throws
		/// TaskSplitFailureException.
		/// </summary>
		public PipelinedTestSet SplitOutTestsThatDoNotMatchFilter(SelectorNode filter)
		{
			if (filter == null || filter is True)
				return null;

			if (allTestsInSetMatchFilter(filter))
				return null;

			PipelinedTestSet pipelinedSet = new PipelinedTestSet(_bracket, _allowTestsToRunInParallelWithThemselves);
			// Loops over a snapshot because RemoveTestGroup and TryAddTestGroup change the list.
			foreach (TestPipelineGroup group in TestGroups.ToArray())
			{
				int count = group.Tests.Count(test => filter.Evaluate(test));
				if (count == 0)
				{
					RemoveTestGroup(group);
					pipelinedSet.TryAddTestGroup(group, true);
					continue;
				}
				
				if (count < group.Tests.Count)
				{
					if(group.Tests.First().DiscoveryData.FixtureIsAtomic)
						throw new TaskSplitFailureException();

					RemoveTestGroup(group);
					TestPipelineGroup pipelinedGroup = group.Clone();
					pipelinedGroup.Tests.RemoveWhere(test => filter.Evaluate(test));
					// Derived data is recalculated after trimming, so each re-added group carries
					// totals for only its remaining tests.
					pipelinedGroup.RecalculateAllDerivedData();
					pipelinedSet.TryAddTestGroup(pipelinedGroup, true);

					group.Tests.RemoveWhere(test => !filter.Evaluate(test));
					group.RecalculateAllDerivedData();
					TryAddTestGroup(group, true);
				}
			}

			_filterMatchCache.Clear();
			return pipelinedSet;
		}

		public string TestFrameworkName { get; set; }

		public bool IsStretchTarget { get; private set; }

		public int RiskContribution { get; private set; }

		public TimeSpan TotalExpectedExecutionTime
		{
			get { return _totalExpectedExecutionTime; }
		}

		public bool TaskContainsTests
		{
			get { return _testGroups.Count > 0; }
		}

		public ResourceUsageStamp GetResourcesUsed()
		{
			// An empty set returns the empty stamp and caches nothing.
			if (_testGroups.Count == 0)
				return ResourceUsageStamp.Empty;

			if (_resourcesUsed == null)
				_resourcesUsed = _testGroups.First().ResourcesUsed;

			if (_adjustedResourcesUsed == null)
			{
				_adjustedResourcesUsed = _resourcesUsed;

				if (UsesDebugger)
					_adjustedResourcesUsed = _adjustedResourcesUsed.MergeWith(new ResourceUsageStamp(new[] {"Debugger"}, new string[] {}));

				// Adds one exclusive resource per test, named "!" plus the test name, so two tasks
				// holding the same test claim the same exclusive resource.
				if (!_allowTestsToRunInParallelWithThemselves)
				{
					_adjustedResourcesUsed = new ResourceUsageStamp(_adjustedResourcesUsed
						.ExclusivelyUsedResources.Concat(
					TestGroups.SelectMany(testGroup => testGroup.Tests)
						.Select(modelTest => "!" + modelTest.TestName)).ToArray(), _adjustedResourcesUsed.InclusivelyUsedResources);
				}
			}

			return _adjustedResourcesUsed;
		}

		public int TaskPriority
		{
			get { return _taskPriority; }
		}

		public bool UsesDebugger
		{
			get { return _usesDebugger; }
		}

		public string IsolationTag
		{
			get { return _isolationTag; }
		}

		public uint ThreadCount { get; private set; }

		public GridNodeId NodeToExecuteOn
		{
			get
			{
				// A stretch target with no assigned node reports the local node.
				if (IsStretchTarget && _nodeToExecuteOn == null)
					return GridNodeId.Local;

				return _nodeToExecuteOn;
			}
			set
			{
				_nodeToExecuteOn = value;
			}
		}

		public CapabilitySet RequiredCapabilities
		{
			// Returns the stored set when there is one, which TryAddTestGroup sets from each added
			// group. Otherwise it builds the union of all groups' capabilities and caches it.
			get 
			{
				if (_requiredCapabilities != null)
					return _requiredCapabilities;

				var capabilitySet = new HashSet<string>();
				foreach (var testGroup in _testGroups)
				{
					foreach (var capability in testGroup.RequiredCapabilities.Values)
						capabilitySet.Add(capability);
				}

				_requiredCapabilities = new CapabilitySet(capabilitySet.ToArray());
				return _requiredCapabilities;
			}
		}
	}
}
