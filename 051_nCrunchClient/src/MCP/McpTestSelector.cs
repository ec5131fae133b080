/*
 * Describes which tests a tool call targets and decides whether a given test fits. A selector is
 * built either from a JSON arguments object or by setting properties, and a property left null
 * imposes no condition. Matches applies each non-null criterion in turn and returns false on the
 * first that fails, so the criteria combine with AND. Durations are stored as millisecond counts,
 * and the TimeSpan properties are views over them that JSON serialization skips. HasFilters and
 * HasSelectionCriteria differ only in how they count empty arrays.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

using nCrunch.Client.Model;
using nCrunch.Common;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace nCrunch.Client.MCP
{
    [Serializable]
    public class McpTestSelector
    {
        public McpTestSelector() { }

        /// <summary>
        /// A key missing from the arguments leaves its property null, so only the criteria present
        /// in the call take effect.
        /// </summary>
        public McpTestSelector(JObject arguments)
        {
            Id = arguments.Value<string>("id");

            FullName = arguments.Value<string>("fullName");
            FullNameRegex = arguments.Value<string>("fullNameRegex");

            FullMethodName = arguments.Value<string>("fullMethodName");
            FullMethodNameRegex = arguments.Value<string>("fullMethodNameRegex");

            FixtureName = arguments.Value<string>("fixtureName");

            ProjectName = arguments.Value<string>("projectName");

            IsExplicit = arguments.Value<bool?>("isExplicit");
            IsPinned = arguments.Value<bool?>("isPinned");
            IsImpacted = arguments.Value<bool?>("isImpacted");
            HasOutdatedResult = arguments.Value<bool?>("hasOutdatedResult");
            IsIgnored = arguments.Value<bool?>("isIgnored");

            ExclusivelyUsedResources = readStringArray(arguments, "exclusivelyUsedResources");
            InclusivelyUsedResources = readStringArray(arguments, "inclusivelyUsedResources");
            Categories = readStringArray(arguments, "categories");

            LastRunAfter = arguments.Value<DateTime?>("lastRunAfter");
            LastRunBefore = arguments.Value<DateTime?>("lastRunBefore");
            RunOnGridNode = arguments.Value<string>("runOnGridNode");

            // Enum.Parse is case-sensitive here and throws ArgumentException for a name outside
            // McpTestResult, so an unknown result text makes construction fail.
            var lastRunResultText = arguments.Value<string>("lastRunResult");
            if (lastRunResultText != null)
                LastRunResult = (McpTestResult)Enum.Parse(typeof(McpTestResult), lastRunResultText);

            MaxDurationMilliseconds = arguments.Value<long?>("maxDurationMilliseconds");
            MinDurationMilliseconds = arguments.Value<long?>("minDurationMilliseconds");

            // The millisecond forms take precedence. If maxDurationMilliseconds is 1500 and
            // maxDuration is "00:00:05", the TimeSpan key is never read and the limit stays 1500.
            // When the TimeSpan key is read, its setter writes through to MaxDurationMilliseconds.
            if (MaxDurationMilliseconds == null)
                MaxDuration = arguments.Value<TimeSpan?>("maxDuration");

            if (MinDurationMilliseconds == null)
                MinDuration = arguments.Value<TimeSpan?>("minDuration");
        }

        [McpToolParameter("Exact NCrunch unique test ID.")]
        public string Id { get; set; }

        [McpToolParameter("Exact full test name displayed by the test framework. This may differ from the source method name, for example My.Project.Namespace.TestClass.GetRollbackOperations returns persisted operations.")]
        public string FullName { get; set; }

        [McpToolParameter("Regular expression matched against the full test display name, for example ^My\\.Project\\.Namespace\\.TestClass\\.GetRollbackOperations returns.*$.")]
        public string FullNameRegex { get; set; }

        [McpToolParameter("Exact fully qualified source method name, for example My.Project.Namespace.TestClass.Test03.")]
        public string FullMethodName { get; set; }

        [McpToolParameter("Regular expression matched against the fully qualified source method name, for example ^My\\.Project\\.Namespace\\.TestClass\\.Test0[1-3]$.")]
        public string FullMethodNameRegex { get; set; }

        [McpToolParameter("Exact namespace-qualified fixture or test class name, for example MyNamespace.MyFixture")]
        public string FixtureName { get; set; }

        [McpToolParameter("Exact project name containing the test.")]
        public string ProjectName { get; set; }

        [McpToolParameter("Match tests marked as explicit.")]
        public bool? IsExplicit { get; set; }

        [McpToolParameter("Match tests pinned by the user.")]
        public bool? IsPinned { get; set; }

        [McpToolParameter("Match tests currently impacted by code changes.")]
        public bool? IsImpacted { get; set; }

        [McpToolParameter("Match tests with results that are out of date.")]
        public bool? HasOutdatedResult { get; set; }

        [McpToolParameter("Match tests ignored by NCrunch.")]
        public bool? IsIgnored { get; set; }

        [McpToolParameter("Resource names that must all be exclusively used by the test.")]
        public string[] ExclusivelyUsedResources { get; set; }

        [McpToolParameter("Resource names that must all be inclusively used by the test.")]
        public string[] InclusivelyUsedResources { get; set; }

        [McpToolParameter("Category names that must all be assigned to the test.")]
        public string[] Categories { get; set; }

        [McpToolParameter("Only match tests last run at or after this date/time.")]
        public DateTime? LastRunAfter { get; set; }

        [McpToolParameter("Only match tests last run before this date/time.")]
        public DateTime? LastRunBefore { get; set; }

        [McpToolParameter("Exact grid node name that last ran the test.")]
        public string RunOnGridNode { get; set; }

        [McpToolParameter("Last known result of the test.")]
        public McpTestResult? LastRunResult { get; set; }

        [McpToolParameter("Maximum test duration in milliseconds.")]
        public long? MaxDurationMilliseconds { get; set; }

        [McpToolParameter("Minimum test duration in milliseconds.")]
        public long? MinDurationMilliseconds { get; set; }

        /// <summary>
        /// Computed from MaxDurationMilliseconds on every get and stored back into it on set, so
        /// the two can't disagree. JsonIgnore keeps it out of serialized output, so only the
        /// millisecond form appears there.
        /// </summary>
        [JsonIgnore]
        public TimeSpan? MaxDuration
        {
            get => millisecondsToTimeSpan(MaxDurationMilliseconds);
            set => MaxDurationMilliseconds = timeSpanToMilliseconds(value);
        }

        [JsonIgnore]
        public TimeSpan? MinDuration
        {
            get => millisecondsToTimeSpan(MinDurationMilliseconds);
            set => MinDurationMilliseconds = timeSpanToMilliseconds(value);
        }

        /// <summary>
        /// A missing key and an explicit JSON null both give null, which means no condition. A JSON
        /// [] gives an empty array, which HasFilters counts but HasSelectionCriteria does not.
        /// </summary>
        private static string[] readStringArray(JObject arguments, string propertyName)
        {
            var token = arguments[propertyName];

            if (token == null || token.Type == JTokenType.Null)
                return null;

            return token.ToObject<string[]>();
        }

        private static TimeSpan? millisecondsToTimeSpan(long? milliseconds)
        {
            if (milliseconds == null)
                return null;

            return TimeSpan.FromMilliseconds(milliseconds.Value);
        }

        /// <summary>
        /// Convert.ToInt64 rounds TotalMilliseconds to the nearest whole number, with ties going to
        /// even. So 1.5 ms becomes 2, and 2.5 ms also becomes 2.
        /// </summary>
        private static long? timeSpanToMilliseconds(TimeSpan? timeSpan)
        {
            if (timeSpan == null)
                return null;

            return Convert.ToInt64(timeSpan.Value.TotalMilliseconds);
        }

        /// <summary>
        /// Empty here. Because it is virtual, a derived selector can add checks of its own.
        /// </summary>
        public virtual void ValidateSelection()
        {
        }

        /// <summary>
        /// Counts an array as a filter even when it is empty, whereas HasSelectionCriteria needs at
        /// least one element. Matches treats an empty array as no restriction, because Any over it
        /// is false.
        /// </summary>
        public virtual bool HasFilters()
        {
            return hasScalarFilters() || ExclusivelyUsedResources != null || InclusivelyUsedResources != null || Categories != null;
        }

        public bool HasSelectionCriteria()
        {
            if (hasScalarFilters())
                return true;

            if (ExclusivelyUsedResources != null && ExclusivelyUsedResources.Length > 0)
                return true;

            if (InclusivelyUsedResources != null && InclusivelyUsedResources.Length > 0)
                return true;

            if (Categories != null && Categories.Length > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Covers every non-array criterion, including both millisecond fields. The TimeSpan views
        /// need no separate check because they derive from those fields.
        /// </summary>
        private bool hasScalarFilters()
        {
            if (Id != null)
                return true;

            if (FullName != null)
                return true;

            if (FullNameRegex != null)
                return true;

            if (FullMethodName != null)
                return true;

            if (FullMethodNameRegex != null)
                return true;

            if (FixtureName != null)
                return true;

            if (ProjectName != null)
                return true;

            if (IsExplicit != null)
                return true;

            if (IsPinned != null)
                return true;

            if (IsImpacted != null)
                return true;

            if (HasOutdatedResult != null)
                return true;

            if (IsIgnored != null)
                return true;

            if (LastRunAfter != null)
                return true;

            if (LastRunBefore != null)
                return true;

            if (RunOnGridNode != null)
                return true;

            if (LastRunResult != null)
                return true;

            if (MaxDurationMilliseconds != null)
                return true;

            if (MinDurationMilliseconds != null)
                return true;

            return false;
        }

        public virtual bool Matches(ModelTest test)
        {
            // Each check below rejects the test as soon as one non-null criterion disagrees.
            // Reaching the final return means every criterion that was set has matched.
            if (Id != null && test.TestName.UniqueId != Id)
                return false;

            if (FullName != null && test.LongDisplayName != FullName)
                return false;

            if (FullNameRegex != null)
            {
                // The full-name pattern is compiled on first use and then reused for later tests.
                // It is kept in a field excluded from serialization.
                if (_fullNameRegex == null)
                    _fullNameRegex = new Regex(FullNameRegex);

                if (!_fullNameRegex.IsMatch(test.LongDisplayName))
                    return false;
            }

            // Computed once and shared by the exact and regex method-name checks. A null method
            // name also fails an exact FullMethodName check, because null can't equal a non-null
            // string.
            var fullMethodName = McpTest.GetFullMethodName(test);

            if (FullMethodName != null && fullMethodName != FullMethodName)
                return false;

            if (FullMethodNameRegex != null)
            {
                if (fullMethodName == null)
                    return false;

                if (!Regex.IsMatch(fullMethodName, FullMethodNameRegex))
                    return false;
            }

            if (FixtureName != null && test.Fixture != FixtureName)
                return false;

            if (ProjectName != null && test.ModelComponent.DteName != ProjectName)
                return false;

            if (this.IsExplicit != null && test.DiscoveryData.IsExplicit != this.IsExplicit)
                return false;

            if (this.IsPinned != null && test.IsPinned != this.IsPinned)
                return false;

            if (this.IsImpacted != null && test.IsImpactedByActual != this.IsImpacted)
                return false;

            if (this.HasOutdatedResult != null && test.IsOutOfDate.Value != this.HasOutdatedResult)
                return false;

            if (this.IsIgnored != null && test.IsIgnored != this.IsIgnored)
                return false;

            // Every listed name must appear on the test, though the test may use more. For
            // example, ["Db","Net"] rejects a test that uses only "Db".
            if (this.ExclusivelyUsedResources != null && this.ExclusivelyUsedResources.Any(r => test.DiscoveryData.ExclusivelyUsesResources.Contains(r) == false))
                return false;

            if (this.InclusivelyUsedResources != null && this.InclusivelyUsedResources.Any(r => test.DiscoveryData.InclusivelyUsesResources.Contains(r) == false))
                return false;

            if (this.Categories != null && this.Categories.Any(c => test.DiscoveryData.Categories.Contains(c) == false))
                return false;

            // Both times are converted to UTC so that local and UTC values compare correctly. The
            // lower bound is inclusive and the upper bound exclusive. A test that has never run
            // fails either bound, and it also fails RunOnGridNode.
            if (LastRunAfter != null && (test.HasRun == false || test.ExecutionOutput.LastRun.ToUniversalTime() < LastRunAfter.Value.ToUniversalTime()))
                return false;

            if (LastRunBefore != null && (test.HasRun == false || test.ExecutionOutput.LastRun.ToUniversalTime() >= LastRunBefore.Value.ToUniversalTime()))
                return false;

            if (RunOnGridNode != null && (test.HasRun == false || test.ExecutionOutput.ExecutedOnNode.ToStringWithNullTolerance() != RunOnGridNode))
                return false;

            // NotRun matches only tests that have not run, and any other value requires a run.
            // Pass and Fail also require IsPass or IsFail respectively. Any value other than these
            // three demands only that the test has run.
            if (LastRunResult != null)
            {
                if (LastRunResult == McpTestResult.NotRun && test.HasRun)
                    return false;

                if (LastRunResult != McpTestResult.NotRun && test.HasRun == false)
                    return false;

                if (LastRunResult == McpTestResult.Pass && test.ExecutionOutput.IsPass == false)
                    return false;

                if (LastRunResult == McpTestResult.Fail && test.ExecutionOutput.IsFail == false)
                    return false;
            }

            // A test that has run is measured by its recorded execution time, and otherwise by
            // ExecutionTimeHint. If that value is null, either duration bound rejects the test.
            // Both bounds are inclusive: a MaxDuration of 1500 ms accepts a test that took exactly
            // 1500 ms, since 1500 > 1500 is false.
            var executionTime = getExecutionTime(test);

            if (MaxDuration != null && (executionTime == null || executionTime > MaxDuration))
                return false;

            if (MinDuration != null && (executionTime == null || executionTime < MinDuration))
                return false;

            return true;
        }

        private TimeSpan? getExecutionTime(ModelTest test)
        {
            if (test.HasRun)
                return test.ExecutionOutput.ExecutionTime;

            return test.ExecutionTimeHint;
        }

        [NonSerialized]
        private Regex _fullNameRegex;
    }
}
