/*
 * Builds the text shown in the trace output pane for several kinds of tree item: a component's
 * build state, a global error, a test's recorded output, or a warning. Each subclass of
 * VisualTraceOutput supplies GetTextToDisplay. The base class calls it on the first read of
 * TraceOutputText and caches the result. The test variant also carries its own binary
 * serialization and an identity check that tells whether two outputs match. WarningRow is the tree
 * row that yields the warning variant.
 */
using System;
using nCrunch.Client.Model;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.TestTree.EmbeddedLinks;
using nCrunch.Common;
using nCrunch.Common.Serialization;
using nCrunch.Core;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;

namespace nCrunch.Client.UI.TestTree.TreeRows;

[Serializable]
public class VisualComponentTraceOutput : VisualTraceOutput
{
    [NonSerialized] private ModelComponent ModelComponent;

    public VisualComponentTraceOutput(ModelComponent modelComponent)
    {
        ModelComponent = modelComponent;

        // Reading the property forces GetTextToDisplay to run now, so the cached text captures the
        // component's state at construction rather than at first display. ModelComponent itself is
        // excluded from serialization.
        var _ = TraceOutputText;
    }

    protected override LinkedOutputText GetTextToDisplay()
    {
        var text = new LinkedOutputText();

        // The troubleshooting link is added only for a build failure in a project that has never
        // built successfully; the state summary follows in every case.
        if (ModelComponent.State.isBuildFailure(null) && !ModelComponent.PreviouslyBuiltSuccessfully)
            text.AppendText("NCrunch: If you are experiencing problems in getting this project to build, have a look at ")
                .AppendUrlLink("https://docs.example/documentation/troubleshooting_project-build-issues")
                .AppendLineEnding();

        ModelComponent.State.ConstructStateSummary(text, ModelComponent.SnapshotComponent);

        return text;
    }
}

public class VisualErrorTraceOutput : VisualTraceOutput
{
    private GlobalError _error;

    public VisualErrorTraceOutput(GlobalError error)
    {
        _error = error;
    }

    protected override LinkedOutputText GetTextToDisplay()
    {
        var text = new LinkedOutputText();
        text.AppendText(_error.Text)
            .AppendLineEnding().AppendLineEnding();

        // Appends a link that removes this error, placed below a blank line.
        text.AppendStaticLink(new RemoveErrorLink(_error));

        return text;
    }
}

[Serializable]
[RequiresTypeForSerialization(typeof(ExceptionWording))]
[RequiresTypeForSerialization(typeof(GridNodeId))]
[RequiresTypeForSerialization(typeof(StoredText))]
[RequiresTypeForSerialization(typeof(Hash))]
public class VisualTestTraceOutput : VisualTraceOutput, ISelfSerializable
{
    private Hash _textHash;
    private ExceptionWording _exceptionWording;
    private GridNodeId _executedOnNode;
    private StoredText _text;

    public void Serialize(SerializationContext context)
    {
        // A leading flag records whether any payload follows. Without both text and hash, only
        // false is written, so the deserialized instance keeps null fields and shows empty text.
        if (_text == null || _textHash == null)
        {
            context.Writer.Write(false);
            return;
        }

        context.Writer.Write(true);

        // Fields must be written in the same order, and with the same flag arguments, as
        // Deserialize reads them back.
        context.Serializer.SerializeKnownType<Hash>(context, _textHash, false, false);
        context.Serializer.SerializeKnownType<ExceptionWording>(context, _exceptionWording, false, false);
        context.Serializer.SerializeKnownType<GridNodeId>(context, _executedOnNode, true, false);
        context.Serializer.SerializeKnownType<StoredText>(context, _text, false, false);
    }

    public void Deserialize(DeserializationContext context)
    {
        if (!context.Reader.ReadBoolean())
            return;

        _textHash = context.Serializer.DeserializeKnownType<Hash>(context, false, false);
        _exceptionWording = context.Serializer.DeserializeKnownType<ExceptionWording>(context, false, false);
        _executedOnNode = context.Serializer.DeserializeKnownType<GridNodeId>(context, true, false);
        _text = context.Serializer.DeserializeKnownType<StoredText>(context, false, false);
    }

    public VisualTestTraceOutput(ModelTest test = null)
    {
        // A null or not-yet-run test leaves every field null. IsIdenticalTo then treats two such
        // outputs as identical, and GetTextToDisplay returns empty text.
        if (test != null && test.HasRun)
        {
            _text = test.ExecutionOutput.TraceOutput;
            _textHash = test.ExecutionOutput.TraceOutput.Hash;
            _exceptionWording = test.ExecutionOutput.ExceptionWording;
            _executedOnNode = test.ExecutionOutput.ExecutedOnNode;
        }
    }

    public override bool IsIdenticalTo(VisualTraceOutput other)
    {
        var otherLog = other as VisualTestTraceOutput;
        if (otherLog == null)
            return false;

        if (otherLog._textHash == null && _textHash == null)
            return true;

        if (otherLog._textHash == null || _textHash == null)
            return false;

        // Two outputs that both have hashes match only when the hashes compare equal and the test
        // ran on the same node.
        return otherLog._textHash == _textHash && otherLog._executedOnNode == _executedOnNode;
    }

    protected override LinkedOutputText GetTextToDisplay()
    {
        if (_textHash == null)
            return new LinkedOutputText();

        var linker = new TestOutputTextLinker();

        var rawText = _text.GetText();
        var text = linker.FormatTestOutputText(rawText, _exceptionWording);

        // The server line is prepended only when at least one grid server reference is configured
        // for the computer or for the solution.
        if (ServiceLocator.Get<ClientSettings>().GridServerReferencesForComputer.Get().Length > 0 ||
            ServiceLocator.Get<ClientSettings>().GridServerReferencesForSolution.Get().Length > 0)
        {
            text.PrependText("NCrunch: This test was executed on server '" + _executedOnNode + "'\r\n\r\n");
        }

        return text;
    }
}

public abstract class VisualTraceOutput
{
    /// <summary>
    /// Cache behind TraceOutputText; if GetTextToDisplay returned null, it is called again on the
    /// next read.
    /// </summary>
    private LinkedOutputText _text;

    protected abstract LinkedOutputText GetTextToDisplay();

    /// <summary>
    /// The base never reports a match; among these classes only the test variant overrides this.
    /// </summary>
    public virtual bool IsIdenticalTo(VisualTraceOutput other)
    {
        return false;
    }

    public LinkedOutputText TraceOutputText
    {
        get
        {
            if (_text == null)
                _text = GetTextToDisplay();

            return _text;
        }
    }
}

public class VisualWarningTraceOutput : VisualTraceOutput
{
    private UIWarning _warning;

    public VisualWarningTraceOutput(UIWarning warning)
    {
        _warning = warning;
    }

    protected override LinkedOutputText GetTextToDisplay()
    {
        var warningDefinition = Warnings.GetWarningById(_warning.WarningId);

        // With no hint, the description is shown as-is; otherwise the description is used as a
        // format string, so a hint of 'x' fills its {0} placeholder.
        var warningText = _warning.HintText == null
            ? warningDefinition.Description
            : String.Format(warningDefinition.Description, _warning.HintText);

        var text = new LinkedOutputText();
        text.AppendText(warningText)
            .AppendLineEnding().AppendLineEnding();

        text.AppendStaticLink(new HideWarningLink(_warning));

        return text;
    }
}

[Serializable]
public class WarningRow : TestTreeRow
{
    private readonly UIWarning _warning;

    public WarningRow(SnapshotComponent component, UIWarning warning)
        : base(null, getId(component, warning))
    {
        Name = ShortenedName = getWarningName(component, warning);

        _warning = warning;

        PrimaryImageIndex = (int)ModelTestStatus.Warning;
    }

    /// <summary>
    /// The row id is the displayed name plus a NUL separator and the component's unique name, so
    /// the same warning raised for two components gets two different ids. A warning without a
    /// component uses the name alone.
    /// </summary>
    private static string getId(SnapshotComponent component, UIWarning warning)
    {
        var id = getWarningName(component, warning);

        if (component != null)
            id += "\0" + component.UniqueName;

        return id;
    }

    private static string getWarningName(SnapshotComponent component, UIWarning uiWarning)
    {
        var warning = Warnings.GetWarningById(uiWarning.WarningId);

        if (component == null)
            return warning.Name;

        // For example, DteName 'App' and warning name 'W' give 'App: W'.
        return string.Format("{0}: {1}", component.DteName, warning.Name);
    }

    public override object GetContextualObject()
    {
        return _warning;
    }

    public UIWarning Warning => _warning;

    public override VisualTraceOutput GetTraceOutput()
    {
        return new VisualWarningTraceOutput(_warning);
    }

    /// <summary>
    /// Left empty so that warning rows get no test-count annotation.
    /// </summary>
    public override void ApplyStructureDependentValues()
    {
    }

    protected override string getStatusString()
    {
        return string.Empty;
    }
}
