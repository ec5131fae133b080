/*
 * Holds the result of one test execution: pass or fail, parsed exceptions, trace text, timings,
 * the grid node that ran it, Rdi structures per component and an Rdi storage id. The constructor
 * fixes status and timings from the ExecutedTest, any child outputs and the previous output.
 * Initialise must then be called to fill in trace text, exception wording and RdiStorageId, and to
 * ask for cleanup of the previous output's Rdi storage. Serialize and Deserialize must handle the
 * fields in the same order. SnapshotVersion, WorkspacePath, IsOutOfVersion and PerfTracker are not
 * persisted, and a restored output gets a fresh PerfTracker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.Persistence;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Common.Serialization;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Settings;
using nCrunch.Core.Grid;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    [RequiresTypeForSerialization(typeof(ParsedException[]))]
    [RequiresTypeForSerialization(typeof(ComponentUniqueName))]
    [RequiresTypeForSerialization(typeof(RdiComponentStructure))]
    [RequiresTypeForSerialization(typeof(DirectoryPath))]
    [RequiresTypeForSerialization(typeof(Version))]
    [RequiresTypeForSerialization(typeof(Dictionary<ComponentUniqueName, RdiComponentStructure>))]
    public class TestExecutionOutput : ISelfSerializable
    {
        /// <summary>
        /// Initialise may replace this with the previous output's StoredText object, which is then
        /// overwritten with the new text, so both outputs end up sharing one instance.
        /// </summary>
        private StoredText _traceOutput = new StoredText();

        /// <summary>
        /// Used as the trace text in place of the test's own output whenever the result is
        /// Inconclusive.
        /// </summary>
        public const string ExecutionFailureMessage = "This test was not executed during a planned execution run.  Ensure your test project is stable and does not contain issues in initialisation/teardown fixtures.";
        public Dictionary<ComponentUniqueName, RdiComponentStructure> RdiStructuresByComponent;

        public TestExecutionOutput(ExecutedTest executedTest,
                                   TestExecutionOutput previousExecutionOutput,
                                   IList<TestExecutionOutput> childTestExecutionOutputs,
                                   Dictionary<ComponentUniqueName, RdiComponentStructure> rdiStructures,
                                   DirectoryPath workspacePath, 
                                   int snapshotVersion, 
                                   GridNodeId executedOnNode, 
                                   PerfTracker perfTracker)
        {
            LastRun = DateTime.Now;
            RdiStructuresByComponent = rdiStructures;
            WorkspacePath = workspacePath;
            Exceptions = executedTest.Exceptions.ToArray();
            SnapshotVersion = snapshotVersion;
            ExecutedOnNode = executedOnNode;
            PerfTracker = perfTracker;

            // True only when a previous output exists, this snapshot version is non-negative, and
            // the previous output came from a newer snapshot. For example, previous 7 and current
            // 5 gives true, while a current version of -1 gives false whatever the previous
            // version was.
            IsOutOfVersion = (previousExecutionOutput != null && 
                              snapshotVersion >= 0 && 
                              previousExecutionOutput.SnapshotVersion > snapshotVersion);

            // Records the version of the assembly that contains this type, and Serialize persists
            // it.
            ExecutedOnNCrunchVersion = GetType().Assembly.GetName().Version;

            // setPassOrFailStatus must run first, because assignExecutionTime reads IsPass.
            setPassOrFailStatus(executedTest, childTestExecutionOutputs);
            assignExecutionTime(executedTest, previousExecutionOutput);
        }

        public void Initialise(ExecutedTest executedTest, TestExecutionOutput previousExecutionOutput)
        {
            if ( previousExecutionOutput != null )
            {
                // The previous output's StoredText is reused, and SetText below overwrites its
                // content for both outputs.
                _traceOutput = previousExecutionOutput._traceOutput;
                // Cleanup reads the previous output's storage id and node, so it has to run before
                // RdiStorageId is replaced.
                cleanUpRdiStorage(previousExecutionOutput);
            }

            if (executedTest.Result == ExecutedTest.ExecutionResult.Inconclusive)
            {
                _traceOutput.SetText(ExecutionFailureMessage);
            }
            else
            {
                _traceOutput.SetText(executedTest.TraceOutput);
            }
            
            ExceptionWording = executedTest.ExceptionWording;

            // Wording falls back first to the executed test's value, then to the previous output's
            // value, and last to one built from the current UI culture.
            if (ExceptionWording == null)
            {
                ExceptionWording = previousExecutionOutput != null
                                       ? previousExecutionOutput.ExceptionWording
                                       : ExceptionWordingFactory.CreateUsingCurrentUICulture();
            }

            RdiStorageId = executedTest.RdiStorageId;
        }

        private void cleanUpRdiStorage(TestExecutionOutput previousExecutionOutput)
        {
            // A previous output without a storage id has nothing to clean up.
            if (previousExecutionOutput.RdiStorageId == null)
            {
                return;
            }

            if (previousExecutionOutput.ExecutedOnNode == GridNodeId.Local)
            {
                // Local cleanup needs the resolver's SplitSnapshot. If there is none, or it gives
                // no path for the id, no cleanup event is published.
                if (ServiceLocator.Get<IRdiLocalDataResolver>().SplitSnapshot != null)
                {
                    var previousTestDataPath = ServiceLocator.Get<IRdiLocalDataResolver>().SplitSnapshot.GetTestStoragePath(
                        previousExecutionOutput.RdiStorageId);

                    if (previousTestDataPath != null)
                    {
                        EventRouter.Publish(new DirectoryCleanupRequestedEvent(previousTestDataPath));
                    }
                }
            }
            else
            {
                // Storage on another grid node is released by an event that carries that node and
                // the storage id.
                EventRouter.Publish(new RdiGridTestStorageCleanupRequestedEvent(previousExecutionOutput.ExecutedOnNode,
                    previousExecutionOutput.RdiStorageId));
            }
        }

        private void assignExecutionTime(ExecutedTest executedTest, TestExecutionOutput previousExecutionOutput)
        {
	        // If the test was run with the debugger attached, we recycle the previous execution times
	        // because they will probably be more accurate.
	        if ( executedTest.WasRunWithDebuggerAttached && previousExecutionOutput != null )
	        {
		        ExecutionTime = previousExecutionOutput.ExecutionTime;
		        ExpectedNextExecutionTime = previousExecutionOutput.ExpectedNextExecutionTime;
	        }
			else if ( IsPass || previousExecutionOutput == null )
            {
                // A passing run, or a first run with no history, sets both times to the measured
                // time.
                ExpectedNextExecutionTime = ExecutionTime = executedTest.TestExecutionTime;
            }
            else
            {
                // A failing run with history expects the next run to take the larger of this time
                // and the previous ExecutionTime. For example, a 2s failure after a previous 5s
                // run gives ExecutionTime 2s and ExpectedNextExecutionTime 5s.
                ExecutionTime = executedTest.TestExecutionTime;
                ExpectedNextExecutionTime = executedTest.TestExecutionTime > previousExecutionOutput.ExecutionTime ? executedTest.TestExecutionTime : previousExecutionOutput.ExecutionTime;
            }
        }

        private void setPassOrFailStatus(ExecutedTest executedTest, IList<TestExecutionOutput> childTestExecutionOutputs)
        {
            if (childTestExecutionOutputs != null)
            {
                // Any failing child output makes this output fail, whatever executedTest.Result
                // says.
                if (childTestExecutionOutputs.Any(s => s.IsFail))
                {
                    IsPass = false;
                    return;
                }
            }

            // Inconclusive counts as a failure. A result outside these cases leaves IsPass at
            // false, its default.
            switch (executedTest.Result)
            {
                case ExecutedTest.ExecutionResult.Pass:
                    IsPass = true;
                    break;
                case ExecutedTest.ExecutionResult.Fail:
                    IsPass = false;
                    break;
                case ExecutedTest.ExecutionResult.Inconclusive:
					IsPass = false;
                    break;
            }
        }

        public bool IsOutOfVersion { get; private set; }
        public DateTime LastRun { get; private set; }
        public StoredText TraceOutput { get { return _traceOutput; } }
        public DirectoryPath WorkspacePath { get; private set; }
        public ParsedException[] Exceptions { get; private set; }
        public ExceptionWording ExceptionWording { get; private set; }
        public bool IsPass { get; private set; }

        /// <summary>
        /// The inverse of IsPass, so Inconclusive results also read as failed.
        /// </summary>
        public bool IsFail
        {
            get { return !IsPass; }
        }
            
        public int SnapshotVersion { get; private set;}
        public TimeSpan ExecutionTime { get; private set; }
        public TimeSpan ExpectedNextExecutionTime { get; private set; }
        public GridNodeId ExecutedOnNode { get; private set; }
        public PerfTracker PerfTracker { get; private set; }
        public string RdiStorageId { get; private set; }
        public Version ExecutedOnNCrunchVersion { get; private set; }

        /// <summary>
        /// Changes only the status; timings already worked out for a failing run stay as they are.
        /// </summary>
        public void ForcePassingStatus()
        {
            IsPass = true;
        }

		public Dictionary<int, RdiComponentStructure> GetRdiStructuresByComponentMappingId()
		{
			// Re-keys the structures by ComponentMappingId. Two structures with the same id make
			// ToDictionary throw.
			return RdiStructuresByComponent.Values.WhereNotNull().ToDictionary(s => s.ComponentMappingId);
		}

        public bool HasTraceOutput
        {
            // Text that is empty or null counts as no trace output.
            get { return !string.IsNullOrEmpty(TraceOutput.GetText()); }
        }

        public IRdiDataResolver GetRdiDataProvider()
        {
            // The resolver depends on where the test ran: the local resolver for the local node,
            // and the remote resolver for any other node.
            if (ExecutedOnNode == GridNodeId.Local)
            {
                return ServiceLocator.Get<IRdiLocalDataResolver>();
            }
			else
			{
				return ServiceLocator.Get<IRdiRemoteDataResolver>();
			}
        }

        public void Serialize(SerializationContext context)
        {
	        // The cast requires a persistence context, and any other context type throws
	        // InvalidCastException.
	        var persistenceContext = (ModelPersistenceSerializationContext) context;

			// This write order must match the read order in Deserialize exactly.
			context.Writer.Write(LastRun.Ticks);
            context.Writer.Write(ExecutionTime.Ticks);
			context.Writer.Write(ExpectedNextExecutionTime.Ticks);
			TraceOutput.Write( context.Writer, persistenceContext.StorageDir );
			context.Serializer.SerializeKnownType<ParsedException[]>(context, Exceptions, false, false);
			ExceptionWording.Write(context.Writer);
            context.Writer.Write(IsPass);
	        ExecutedOnNode.Write( context.Writer );
			context.Serializer.SerializeKnownType<Version>(context, ExecutedOnNCrunchVersion, false, false);
			context.Serializer.SerializeKnownType<Dictionary<ComponentUniqueName, RdiComponentStructure>>(context, RdiStructuresByComponent, false, true);
			context.Writer.WriteNullableString(RdiStorageId);
        }

        public void Deserialize(DeserializationContext context)
        {
	        var persistenceContext = (ModelPersistenceDeserializationContext) context;

			LastRun = new DateTime(context.Reader.ReadInt64());
            ExecutionTime = new TimeSpan(context.Reader.ReadInt64());
			ExpectedNextExecutionTime = new TimeSpan(context.Reader.ReadInt64());
			_traceOutput = StoredText.Read(context.Reader, persistenceContext.StorageDir);
            Exceptions = context.Serializer.DeserializeKnownType<ParsedException[]>(context, false, false);
            ExceptionWording = ExceptionWording.Read(context.Reader);
            IsPass = context.Reader.ReadBoolean();
	        ExecutedOnNode = GridNodeId.Read( context.Reader );
			ExecutedOnNCrunchVersion = context.Serializer.DeserializeKnownType<Version>(context, false, false);
			// Perf tracking data is not stored, so a restored output starts with an empty tracker.
			PerfTracker = new PerfTracker();
			RdiStructuresByComponent = context.Serializer.DeserializeKnownType<Dictionary<ComponentUniqueName, RdiComponentStructure>>(context, false, true);
			RdiStorageId = context.Reader.ReadNullableString();
        }
    }
}
