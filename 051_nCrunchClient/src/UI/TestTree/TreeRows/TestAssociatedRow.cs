/*
 * Base class for tree rows tied to one ModelTest, such as tests and fixtures. Refresh copies what
 * the grid shows from the live ModelTest into plain fields, including timings, entry location,
 * grid nodes, first exception message, a SimplifiedTest and a trace output. Because those fields
 * are serializable, a row can be written out and rebuilt without the ModelTest, which is
 * NonSerialized. Serialize and Deserialize handle the same values in the same order, and that
 * order is the format: a value added to one must go in the same place in the other.
 */
using System;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.Client.Model;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Core.Grid;

namespace nCrunch.Client.UI.TestTree.TreeRows
{
    /// <summary>
    /// This tree row represents a unit test and is associated with a ModelTest.
    /// </summary>
    [RequiresTypeForSerialization(typeof(FilePath))]
    [RequiresTypeForSerialization(typeof(GridNodeId))]
    [RequiresTypeForSerialization(typeof(VisualTestTraceOutput))]
    [RequiresTypeForSerialization(typeof(SimplifiedTest))]
    public abstract class TestAssociatedRow : TestTreeRow, ISelfSerializable
    {
        /// <summary>
        /// This field and the three below are copied by Refresh and written by Serialize, so they
        /// stay usable after deserialization.
        /// </summary>
        protected VisualTestTraceOutput _traceOutput;
        
        protected FilePath _entryLocationFilePath;
        protected int _entryLocationLineNumber;
        protected SimplifiedTest _simplifiedTest;

        /// <summary>
        /// Serialize never writes this field, so a deserialized row holds null here and must not
        /// call Refresh.
        /// </summary>
        [NonSerialized]
        protected ModelTest _test;

        protected TestAssociatedRow(ModelTest test, TestTreeRow parentRow, string id) : base(parentRow, id)
        {
            _test = test;
        }

        /// <summary>
        /// Subclasses call this first and then set their own names and flags on top.
        /// ExecutionOutput is null before a test first runs, so each read of it is guarded, either
        /// by a null check or by HasRun.
        /// </summary>
        public override void Refresh()
        {
            _lastExecutionTime = _test.ExecutionOutput != null ? _test.ExecutionOutput.ExecutionTime : null;
            _expectedExecutionTime = _test.ExecutionOutput != null ? _test.ExecutionOutput.ExpectedNextExecutionTime : null;
            _cumulativeBuildTime = null;
            _lastRun = !_test.HasRun ? null : _test.ExecutionOutput.LastRun;
            _simplifiedTest = new SimplifiedTest(_test);
            _traceOutput = new VisualTestTraceOutput(_test);
            
            // The file path and line are updated only when the test has an entry location with a
            // file path. Otherwise the previous values are left as they were.
            if (_test.EntryLocation != null && _test.EntryLocation.ModelCodeMember.FilePath != null)
            {
                _entryLocationFilePath = _test.EntryLocation.ModelCodeMember.FilePath;
                _entryLocationLineNumber = _test.EntryLocation.LineNumber;
            }
            
            FixtureName = _test.TestName.ShortFixtureTypeNameWithParameters;
            IsPinned = _test.IsPinned;
            GridNodeExecutedOn = _test.HasRun ? _test.ExecutionOutput.ExecutedOnNode : null;
            // The node assigned to the test is preferred. If there is none, the node the test last
            // ran on is used.
            GridNode = _test.GridNode ?? GridNodeExecutedOn;
            IsOutOfDate = _test.IsOutOfDate.Value;

            // The message comes from the first stack entry of the first exception. It is null when
            // there is no output, no exception, or the first exception has no stack entries.
            ExceptionMessage = _test.ExecutionOutput == null || _test.ExecutionOutput.Exceptions.Length == 0 || _test.ExecutionOutput.Exceptions[0].StackEntries.Length == 0
                ? null
                : _test.ExecutionOutput.Exceptions[0].StackEntries[0].Message;
            IsRdiDataAvailable = _test.HasRun && _test.ExecutionOutput.RdiStorageId != null;

            ThreadCount = (int)_test.DiscoveryData.ThreadCount;
            // DateTime.MinValue stands for "no performance data" when the test has not run.
            PerfDataStartTime = _test.HasRun ? _test.ExecutionOutput.PerfTracker.RootActivity.Start : DateTime.MinValue;
        }

        /// <summary>
        /// Fields are written in a fixed order that Deserialize reads back one for one. Nullable
        /// strings go through WriteNullableString, while Name, FullTestName, ShortenedName and
        /// FixtureName are written directly. PerfDataStartTime is stored as ticks, so it comes back
        /// with DateTimeKind.Unspecified.
        /// </summary>
        public void Serialize(SerializationContext context)
        {
            context.Writer.Write(Id);
            context.Writer.Write(IsExpanded);
            context.Writer.WriteNullableString(ParentId);
            context.Writer.Write(Name);
            context.Writer.Write(_lastExecutionTime);
            context.Writer.WriteNullableString(Annotation);
            context.Writer.WriteNullableString(ExclusivelyUsedResources);
            context.Writer.WriteNullableString(InclusivelyUsedResources);
            context.Writer.WriteNullableString(RequiredCapabilities);
            context.Writer.WriteNullableString(DuplicatedDimension);
            context.Writer.WriteNullableString(ExceptionMessage);
            context.Writer.Write(FullTestName);
            context.Writer.Write(ShortenedName);
            context.Writer.WriteNullableString(TestFramework);
            context.Writer.Write(IsImpacted);
            context.Writer.Write(IsPrioritised);
            context.Writer.Write(IsIgnored);
            context.Writer.Write(IsExplicit);
            context.Writer.Write(IsAtomic);
            context.Writer.WriteNullableString(Categories);
            context.Writer.Write(PrimaryImageIndex);
            context.Writer.Write(SecondaryImageIndex);
            context.Writer.Write(PerfDataStartTime.Ticks);
            context.Writer.Write(_expectedExecutionTime);
            context.Writer.Write(_totalExecutionTime);
            context.Writer.Write(_lastRun);

            // The nested objects are written by the serializer, between the primitive values, at
            // the same position where Deserialize reads them.
            context.Serializer.SerializeKnownType<SimplifiedTest>(context, _simplifiedTest);
            context.Serializer.SerializeKnownType<VisualTestTraceOutput>(context, _traceOutput);

            context.Serializer.Serialize(context, _entryLocationFilePath);
            context.Writer.Write(_entryLocationLineNumber);

            context.Writer.Write(FixtureName);
            context.Writer.Write(IsPinned);
            context.Writer.Write(IsRdiDataAvailable);
            context.Writer.Write(ThreadCount);

            // Both grid node ids go through the serializer rather than the writer; the order here
            // (executed-on, then assigned) must match Deserialize.
            context.Serializer.Serialize(context, GridNodeExecutedOn);
            context.Serializer.Serialize(context, GridNode);

            context.Writer.Write(IsOutOfDate);
        }

        /// <summary>
        /// Reads in exactly the order Serialize writes. Only ParentId is restored, not a parent row
        /// reference, and _test stays null.
        /// </summary>
        public void Deserialize(DeserializationContext context)
        {
            Id = context.Reader.ReadString();
            IsExpanded = context.Reader.ReadBoolean();
            ParentId = context.Reader.ReadNullableString();
            Name = context.Reader.ReadString();
            _lastExecutionTime = context.Reader.ReadNullableTimeSpan();
            Annotation = context.Reader.ReadNullableString();
            ExclusivelyUsedResources = context.Reader.ReadNullableString();
            InclusivelyUsedResources = context.Reader.ReadNullableString();
            RequiredCapabilities = context.Reader.ReadNullableString();
            DuplicatedDimension = context.Reader.ReadNullableString();
            ExceptionMessage = context.Reader.ReadNullableString();
            FullTestName = context.Reader.ReadString();
            ShortenedName = context.Reader.ReadString();
            TestFramework = context.Reader.ReadNullableString();
            IsImpacted = context.Reader.ReadBoolean();
            IsPrioritised = context.Reader.ReadBoolean();
            IsIgnored = context.Reader.ReadBoolean();
            IsExplicit = context.Reader.ReadBoolean();
            IsAtomic = context.Reader.ReadBoolean();
            Categories = context.Reader.ReadNullableString();
            PrimaryImageIndex = context.Reader.ReadInt32();
            SecondaryImageIndex = context.Reader.ReadInt32();
            PerfDataStartTime = new DateTime(context.Reader.ReadInt64());
            _expectedExecutionTime = context.Reader.ReadNullableTimeSpan();
            _totalExecutionTime = context.Reader.ReadNullableTimeSpan();
            _lastRun = context.Reader.ReadNullableDateTime();
            
            _simplifiedTest = context.Serializer.DeserializeKnownType<SimplifiedTest>(context);
            _traceOutput = context.Serializer.DeserializeKnownType<VisualTestTraceOutput>(context);

            _entryLocationFilePath = context.Serializer.Deserialize<FilePath>(context);
            _entryLocationLineNumber = context.Reader.ReadInt32();

            FixtureName = context.Reader.ReadString();
            IsPinned = context.Reader.ReadBoolean();
            IsRdiDataAvailable = context.Reader.ReadBoolean();
            ThreadCount = context.Reader.ReadInt32();

            GridNodeExecutedOn = context.Serializer.Deserialize<GridNodeId>(context);
            GridNode = context.Serializer.Deserialize<GridNodeId>(context);

            IsOutOfDate = context.Reader.ReadBoolean();
        }

        public override object GetContextualObject()
        {
            return _simplifiedTest;
        }

        public override VisualTraceOutput GetTraceOutput()
        {
            return _traceOutput;
        }

        public SimplifiedTest Test
        {
            get
            {
                return _simplifiedTest;
            }
        }

        protected override string getStatusString()
        {
            // The status text comes from the SimplifiedTest copy, so it still works on a
            // deserialized row.
            return mapStatusString(_simplifiedTest.Status);
        }

        public override void DoubleClick()
        {
            base.DoubleClick();
            
            // Only done when Refresh recorded an entry location. It publishes a request to open
            // that file at the stored line, column 1.
            if (_entryLocationFilePath != null)
                EventRouter.Publish(new JumpToDocumentLineRequestedEvent(_entryLocationFilePath, _entryLocationLineNumber, 1));
        }

        public override string ToString()
        {
            return Test.DisplayName + ":" + ((ModelTestStatus) PrimaryImageIndex);
        }
    }
}
