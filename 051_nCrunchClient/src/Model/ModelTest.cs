/*
 * Holds the client-side state of one discovered test: its name, owning component, discovery data,
 * latest execution output, covered-method sets and the tasks currently running it. Most property
 * setters compare the new value with the stored one, and only on a change do they report the test
 * through ModelDataUpdate.RegisterTestUpdated, so assigning the same value again raises nothing.
 * Serialize and Deserialize write and read one fixed field sequence. Deserialize reads the name,
 * component and discovery data first and passes them to initialise, which rebuilds collections and
 * flags before the remaining fields are read. Impact is judged by comparing snapshot versions of
 * output and executing tasks against LastImpactedInSnapshotVersion.
 */
using nCrunch.Client.Model.ImpactDetection;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.UI;

namespace nCrunch.Client.Model
{
	[RequiresTypeForSerialization(typeof(TestDiscoveryData))]
	[RequiresTypeForSerialization(typeof(List<ModelContentMember>))]
	[RequiresTypeForSerialization(typeof(TestExecutionOutput))]
	[RequiresTypeForSerialization(typeof(TestName))]
	[RequiresTypeForSerialization(typeof(ComponentUniqueName))]
	[RequiresTypeForSerialization(typeof(TestEntryLocation))]
	public class ModelTest : ISelfSerializable, IComparable
	{
		/// <summary>
		/// Shared by all instances and advanced by initialise, so each constructed or deserialized
		/// test in the process takes the next id, starting from 0.
		/// </summary>
		private static uint _nextNumericId = 0u;

		private bool _hasPassedBefore;
		private bool _hasSlowFixtureSetup = false;

		/// <summary>
		/// Not part of the serialized data: a deserialized test gets a fresh value from the static
		/// counter, not the id it had before.
		/// </summary>
		public uint NumericId = 0u;
		/// <summary>
		/// Per component, the ulong ids of covered class methods; this map is written by Serialize
		/// and rebuilt by Deserialize.
		/// </summary>
		public Dictionary<ComponentUniqueName, HashSet<ulong>> CoveredClassMethodIdsByComponentUniqueName;
		/// <summary>
		/// Created empty by initialise and not included in Serialize or Deserialize.
		/// </summary>
		public Dictionary<ComponentUniqueName, HashSet<ulong>> CoveredClassIdsByComponentUniqueName;
		private TestDiscoveryData _discoveryData;
		private TestExecutionOutput _executionOutput;
		private ModelComponent _modelComponent;
		private List<ModelContentMember> _contentMembersAccessedDuringExecution;
		private TestEntryLocation _entryLocation;
		private string _processId;
		private SnapshotComponent _snapshotComponent;
		private bool _isPinned;
		private bool _isIgnored;
		private GridNodeId _gridNode;

		public VersionedStateFlag IsPrioritised;
		public VersionedStateFlag IsOutOfDate;

		/// <summary>
		/// Snapshot version in which the test was last marked impacted. With the default 0 and no
		/// execution output (execution version -1), both impact properties report true.
		/// </summary>
		private int _lastImpactedInSnapshotVersion = 0;
		private List<ExecutingTask> _executingTasks;
		/// <summary>
		/// -1 while no task is executing; otherwise the largest SnapshotVersion among
		/// _executingTasks, recomputed after every add or remove.
		/// </summary>
		private int _highestExecutingSnapshotVersion;

		public ModelTest(TestName testName, ModelComponent modelComponent, TestDiscoveryData discoveryData)
		{
			initialise(testName, modelComponent, discoveryData);
		}

		/// <summary>
		/// Shared by the constructor and Deserialize. It replaces the coverage maps, the task list
		/// and both flags, so calling it on a populated test discards that state.
		/// </summary>
		private void initialise(TestName testName, ModelComponent modelComponent, TestDiscoveryData discoveryData)
		{
			this.CoveredClassMethodIdsByComponentUniqueName = new Dictionary<ComponentUniqueName, HashSet<ulong>>();
			this.CoveredClassIdsByComponentUniqueName = new Dictionary<ComponentUniqueName, HashSet<ulong>>();
			_executingTasks = new List<ExecutingTask>();
			
			TestName = testName;
			ModelComponent = modelComponent;
			// Assigned through the property, so PreviousDiscoveryData becomes whatever was held
			// before; on a new instance that is null.
			DiscoveryData = discoveryData;

			IsPrioritised = new VersionedStateFlag(this);
			IsOutOfDate = new VersionedStateFlag(this);

			// Read-then-increment of the static counter; with tests numbered 0, 1 and 2 already,
			// this one gets 3 and the counter becomes 4.
			NumericId = _nextNumericId;
			_nextNumericId += 1;
			_highestExecutingSnapshotVersion = -1;

			// Computed once here, so it reflects TestName, DiscoveryData and ModelComponent as
			// they are at this point; later setter calls do not rebuild it.
			FriendlyDisplayName = deriveFriendlyDisplayName();
		}

		/// <summary>
		/// The write order here must match the read order in Deserialize field for field, including
		/// the trailing coverage block.
		/// </summary>
		public void Serialize(SerializationContext context)
		{
			context.Serializer.SerializeKnownType<TestName>(context, TestName, true);
			context.Serializer.SerializeKnownType<ModelComponent>(context, ModelComponent, true);
			context.Serializer.SerializeKnownType<TestDiscoveryData>(context, DiscoveryData);
			context.Serializer.SerializeKnownType<TestEntryLocation>(context, EntryLocation);
			context.Writer.Write(IsPinned);
			// Only the derived impacted flag is stored, not the snapshot version it came from;
			// Deserialize turns it back into a version.
			context.Writer.Write(IsImpactedByActual);
			context.Writer.Write(IsIgnored);
			context.Writer.Write(IsOutOfDate.Value);
			context.Writer.Write(HasPassedBefore);
			context.Writer.Write(HasSlowFixtureSetup);
			context.Writer.Write(ExecutionTimeHint);
			context.Serializer.SerializeKnownType<TestExecutionOutput>(context, ExecutionOutput);
			context.Serializer.SerializeKnownType<List<ModelContentMember>>(context, ContentMembersAccessedDuringExecution, false, true);
			
			writeCoveredClassMethodsByComponent(context);
		}

		/// <summary>
		/// Writes a component count, then for each component its name, a value count and the ulong
		/// ids.
		/// </summary>
		private void writeCoveredClassMethodsByComponent(SerializationContext context)
		{
			var settings = ServiceLocator.Get<ClientSettings>();
			// In WatchText impact detection mode no coverage is written, only a zero count, so the
			// reader still finds a valid block and builds an empty map.
			if (settings.ImpactDetectionMode.Get() == ImpactDetectionMode.WatchText)
			{
				context.Writer.Write(0);
				return;
			}

			context.Writer.Write(CoveredClassMethodIdsByComponentUniqueName.Count);
			foreach (var item in CoveredClassMethodIdsByComponentUniqueName)
			{
				context.Serializer.Serialize(context, item.Key, typeof (ComponentUniqueName), true);
				context.Writer.Write(item.Value.Count);
				foreach (ulong val in item.Value)
				{
					context.Writer.Write(val);
				}
			}
		}

		public void Deserialize(DeserializationContext context)
		{
			TestName = context.Serializer.DeserializeKnownType<TestName>(context, true);
			var modelComponent = context.Serializer.DeserializeKnownType<ModelComponent>(context, true);
			var discoveryData = context.Serializer.DeserializeKnownType<TestDiscoveryData>(context);

			// Must run before the fields below are assigned, because it resets collections and
			// flags that those fields and the coverage map then overwrite.
			initialise(TestName, modelComponent, discoveryData);
			
			EntryLocation = context.Serializer.DeserializeKnownType<TestEntryLocation>(context);
			IsPinned = context.Reader.ReadBoolean();
			// A stored true is restored as impacted in version 1, which is enough to exceed the
			// execution version of -1 used when there is no output.
			if (context.Reader.ReadBoolean())
				LastImpactedInSnapshotVersion = 1;
			IsIgnored = context.Reader.ReadBoolean();
			// The flag is set with version 0; a stored false leaves the freshly created flag from
			// initialise untouched.
			if (context.Reader.ReadBoolean())
				IsOutOfDate.Set(0);
			HasPassedBefore = context.Reader.ReadBoolean();
			HasSlowFixtureSetup = context.Reader.ReadBoolean();
			ExecutionTimeHint = context.Reader.ReadNullableTimeSpan();
			ExecutionOutput = context.Serializer.DeserializeKnownType<TestExecutionOutput>(context);
			ContentMembersAccessedDuringExecution = context.Serializer.DeserializeKnownType<List<ModelContentMember>>(context,false,true);
			
			// Replaces the empty map created by initialise.
			CoveredClassMethodIdsByComponentUniqueName = readCoveredClassMethodsByComponent(context);
		}

		private Dictionary<ComponentUniqueName, HashSet<ulong>> readCoveredClassMethodsByComponent(DeserializationContext context)
		{
			// Reads the count written first; a count of zero, as written in WatchText mode, yields
			// an empty map and skips the loop.
			int numberOfComponents = context.Reader.ReadInt32();
			var output = new Dictionary<ComponentUniqueName, HashSet<ulong>>(numberOfComponents);
			while (numberOfComponents > 0)
			{
				var componentUniqueName = context.Serializer.DeserializeKnownType<ComponentUniqueName>(context, true);
				int numberOfCoveredElements = context.Reader.ReadInt32();
				var coveredElements = new HashSet<ulong>();
				for (; numberOfCoveredElements > 0; numberOfCoveredElements--)
				{
					ulong val = context.Reader.ReadUInt64();
					coveredElements.Add(val);
				}
				// Indexer assignment, so a component name appearing twice keeps only its last set
				// instead of throwing.
				output[componentUniqueName] = coveredElements;
				numberOfComponents--;
			}
			return output;
		}

		public TestName TestName { get; private set; }
		
		public bool IsRemoved { get; set; }

		public TimeSpan? ExecutionTimeHint { get; set; }

		public FormattedText FriendlyDisplayName { get; private set; }

		/// <summary>
		/// Builds the fixture name, then ".*" for a fixture-level test or "." plus the short
		/// display name, then the target framework in angle brackets, capability and dimension in
		/// square brackets, and finally a faded namespace suffix.
		/// </summary>
		private FormattedText deriveFriendlyDisplayName()
		{
			var output = new FormattedText(TestName.ShortFixtureTypeNameWithParameters);
			
			if (TestName.IsFixtureTest)
				output = output.WithText(".*");
			else
				output = output.WithText("." + DiscoveryData.ShortDisplayName);

			output = appendTargetFramework(output);
			output = appendCapability(output);
			output = appendDimension(output);
			
			// Without a namespace the faded " (in ...)" part is left off entirely.
			if (TestName.GetNamespace().IsEmptyOrNull())
				return output;

			return output
				.WithFont("Calibri")
				.WithFade(35)
				.WithText(" (in " + TestName.GetNamespace() + ")");
		}

		/// <summary>
		/// The three FormattedText helpers below return the input unchanged when their value is
		/// null, otherwise append it in a smaller size.
		/// </summary>
		private FormattedText appendCapability(FormattedText text)
		{
			if (TestName.DistributedCapability != null)
				return text
					.WithSize(7)
					.WithText(" [" + TestName.DistributedCapability + "]");

			return text;
		}

		private FormattedText appendDimension(FormattedText text)
		{
			if (TestName.DuplicatedDimension != null)
				return text
					.WithSize(7)
					.WithText(" [" + TestName.DuplicatedDimension + "]");

			return text;
		}

		private FormattedText appendTargetFramework(FormattedText text)
		{
			if (ModelComponent?.VisibleTargetFramework != null)
				return text
					.WithSize(7)
					.WithText(" <" + ModelComponent.VisibleTargetFramework + ">");

			return text;
		}

		/// <summary>
		/// String versions of the helpers, used by the plain-text names; callers append capability
		/// and dimension before the target framework, the reverse of the formatted name.
		/// </summary>
		private void appendCapability(ref string text)
		{
			if (TestName.DistributedCapability != null)
				text += " [" + TestName.DistributedCapability + "]";
		}

		private void appendDimension(ref string text)
		{
			if (TestName.DuplicatedDimension != null)
				text += " [" + TestName.DuplicatedDimension + "]";
		}

		private void appendTargetFramework(ref string text)
		{
			if (ModelComponent?.VisibleTargetFramework != null)
				text += " <" + ModelComponent.VisibleTargetFramework + ">";
		}

		public string LongDisplayName
		{
			get
			{
				string name;
				// Fixture name and test name are joined with no separator, so the short display
				// name is appended directly after TestFixtureName.
				if(TestName.IsFixtureTest)
					name = TestName.TestFixtureName + "*";
				else
					name = TestName.TestFixtureName + DiscoveryData.ShortDisplayName;
				appendCapability(ref name);
				appendDimension(ref name);
				appendTargetFramework(ref name);
				return name;
			}
		} 

		public string ShortDisplayName
		{
			get
			{
				string name = DiscoveryData.ShortDisplayName;
				appendCapability(ref name);
				appendDimension(ref name);
				appendTargetFramework(ref name);
				return name;
			}
		}

		public string Fixture
		{
			get { return TestName.FixtureNameWithParameters; }
		}

		public string Test
		{
			get {  return TestName.TestNameWithParameters; }
		}

		public bool HasRun
		{
			// True once any execution output has been assigned, regardless of whether it passed.
			get { return ExecutionOutput != null; }
		}

		public bool IsExecuting
		{
			get { return _executingTasks.Count > 0; }
		}

		public bool HasSlowFixtureSetup
		{
			get { return _hasSlowFixtureSetup; }
			set
			{
				if (_hasSlowFixtureSetup != value)
				{
					_hasSlowFixtureSetup = value;
					ModelDataUpdate.RegisterTestUpdated(this);
				}
			}
		}

		public bool HasPassedBefore
		{
			get { return _hasPassedBefore; }
			set
			{
				if (_hasPassedBefore != value)
				{
					_hasPassedBefore = value;
					ModelDataUpdate.RegisterTestUpdated(this);
				}
			}
		}

		public TestDiscoveryData PreviousDiscoveryData { get; private set; }

		/// <summary>
		/// Reference comparison: assigning an equal but distinct object still counts as a change
		/// and shifts the old value into PreviousDiscoveryData.
		/// </summary>
		public TestDiscoveryData DiscoveryData
		{
			get { return _discoveryData; }
			set
			{
				if (!ReferenceEquals(_discoveryData, value))
				{
					PreviousDiscoveryData = _discoveryData;
					_discoveryData = value;
					ModelDataUpdate.RegisterTestUpdated(this);
				}
			}
		}

		public TestExecutionOutput ExecutionOutput
		{
			get { return _executionOutput; }
			set
			{
				if (!ReferenceEquals(_executionOutput, value))
				{
					_executionOutput = value;
					ModelDataUpdate.RegisterTestUpdated(this);
				}
			}
		}

		public ModelComponent ModelComponent
		{
			get { return _modelComponent; }
			set
			{
				if (!ReferenceEquals(_modelComponent, value))
				{
					_modelComponent = value;
					ModelDataUpdate.RegisterTestUpdated(this);
				}
			}
		}

		public List<ModelContentMember> ContentMembersAccessedDuringExecution
		{
			get { return _contentMembersAccessedDuringExecution; }
			set
			{
				if (!ReferenceEquals(_contentMembersAccessedDuringExecution, value))
				{
					_contentMembersAccessedDuringExecution = value;
					ModelDataUpdate.RegisterTestUpdated(this);
				}
			}
		}

		public TestEntryLocation EntryLocation
		{
			get { return _entryLocation; }
			set
			{
				// Uses the != operator rather than reference comparison, unlike the other
				// object-valued setters.
				if (_entryLocation != value)
				{
					_entryLocation = value;
					ModelDataUpdate.RegisterTestUpdated(this);
				}
			}
		}

		public string ProcessId
		{
			get { return _processId; }
			set
			{
				if (_processId != value)
				{
					_processId = value;
					ModelDataUpdate.RegisterTestUpdated(this);
				}
			}
		}

		public SnapshotComponent SnapshotComponent
		{
			get { return _snapshotComponent; }
			set
			{
				if (!ReferenceEquals(_snapshotComponent, value))
				{
					_snapshotComponent = value;
					ModelDataUpdate.RegisterTestUpdated(this);
				}
			}
		}

		public bool IsPinned
		{
			get { return _isPinned; }
			set
			{
				if (_isPinned != value)
				{
					_isPinned = value;
					ModelDataUpdate.RegisterTestUpdated(this);
				}
			}
		}

		public bool IsIgnored
		{
			get { return _isIgnored; }
			set
			{
				if (_isIgnored != value)
				{
					_isIgnored = value;
					ModelDataUpdate.RegisterTestUpdated(this);
				}
			}
		}

		public int NumberOfTasksExecutingThisTest
		{
			get { return _executingTasks.Count; }
		}

		public GridNodeId GridNode
		{
			get { return _gridNode; }
			set
			{
				if (_gridNode != value)
				{
					_gridNode = value;
					ModelDataUpdate.RegisterTestUpdated(this);
				}
			}
		}

		public int LastImpactedInSnapshotVersion
		{
			get { return _lastImpactedInSnapshotVersion; }
			set 
			{ 
				if(_lastImpactedInSnapshotVersion != value)
				{
					_lastImpactedInSnapshotVersion = value;
					ModelDataUpdate.RegisterTestUpdated(this);
				}
			}
		}

		/// <summary>
		/// Counts a running task as if its result were already in: with output at version 3, a task
		/// running at version 5 and last impact at 4, this returns false (5 is not below 4) while
		/// IsImpactedByActual returns true (3 is below 4).
		/// </summary>
		public bool IsImpactedByForecast
		{
			get
			{
				int executionVersion = -1;
				if(this.ExecutionOutput != null)
					executionVersion = this.ExecutionOutput.SnapshotVersion;
				if (_highestExecutingSnapshotVersion > executionVersion)
					executionVersion = _highestExecutingSnapshotVersion;

				return executionVersion < LastImpactedInSnapshotVersion;
			}
		}

		public bool IsImpactedByActual
		{
			// Looks only at completed output; running tasks do not clear the impacted state here.
			get
			{
				int executionVersion = -1;
				if (this.ExecutionOutput != null)
					executionVersion = this.ExecutionOutput.SnapshotVersion;

				return executionVersion < LastImpactedInSnapshotVersion;
			}
		}

		/// <summary>
		/// Shallow copy: coverage maps, output, discovery data and both VersionedStateFlag objects
		/// are shared with the original; only the executing task list is copied, under a lock on
		/// the original list.
		/// </summary>
		public ModelTest Clone()
		{
			var clonedTest = (ModelTest)MemberwiseClone();
			lock(_executingTasks)
				clonedTest._executingTasks = _executingTasks.ToList();
			return clonedTest;
		}

		public List<ExecutingTask> ExecutingTasks
		{
			get { return _executingTasks; }
		}

		private void updateHighestExecutingSnapshotVersion()
		{
			if (_executingTasks.Count == 0)
				_highestExecutingSnapshotVersion = -1;
			else
				_highestExecutingSnapshotVersion = _executingTasks.Max(t => t.SnapshotVersion);
		}

		/// <summary>
		/// Adding and removing tasks always notify, and both refresh the highest executing version
		/// used by IsImpactedByForecast.
		/// </summary>
		public void AddExecutingTask(ExecutingTask task)
		{
			_executingTasks.Add(task);
			updateHighestExecutingSnapshotVersion();
			ModelDataUpdate.RegisterTestUpdated(this);
		}

		public void RemoveExecutingTask(Guid taskId)
		{
			// Removes every task with that id; if none match, the version is still recomputed and
			// an update still registered.
			_executingTasks.RemoveAll(t => t.TaskId == taskId);
			updateHighestExecutingSnapshotVersion();
			ModelDataUpdate.RegisterTestUpdated(this);
		}

		/// <summary>
		/// Captures LongDisplayName and discovery details at call time; later changes to this test
		/// are not carried into the returned object.
		/// </summary>
		public PendingTest CreatePendingTest()
		{
			return new PendingTest
			{
				TestName = TestName,
				ClassMethod = DiscoveryData.ClassMethod,
				FrameworkMetadata = DiscoveryData.FrameworkMetadata,
				LongDisplayName = LongDisplayName,
				FrameworkTimeout = DiscoveryData.FrameworkTimeout,
				SettingOverrides = DiscoveryData.SettingOverrides
			};
		}

		public override string ToString()
		{
			// IsPass is read only when HasRun is true, so a test without output does not
			// dereference null.
			return string.Format("[ModelTest: {0};{1}, Ignored:{2} Executing:{3} HasRun:{4} IsPass:{5}]", Fixture, Test, IsIgnored, NumberOfTasksExecutingThisTest, HasRun, HasRun && ExecutionOutput.IsPass);
		}

		/// <summary>
		/// Null or a non-ModelTest both give -1, placing this test before them; otherwise ordering
		/// follows TestName.
		/// </summary>
		public int CompareTo(object obj)
		{
			if(obj == null)
			{
				return -1;
			}
			if(!(obj is ModelTest))
			{
				return -1;
			}

			return TestName.CompareTo(((ModelTest)obj).TestName);
		}
	}
}
