/*
 * Keeps a test's execution output if the test has run, and renders its trace text with stack-frame
 * lines linked to source through TestOutputTextLinker. The output hash and the executing node are
 * captured at construction so that IsIdenticalTo can tell whether two instances would display the
 * same text.
 */
namespace nCrunch.VSAddIn.UI.TestTree.TreeRows
{
    using ncrunch.Resources;
    using nCrunch.Client;
    using nCrunch.Client.Model;
    using nCrunch.Common;

    public class VisualTestTraceOutput : VisualTraceOutput
    {
        private readonly TestExecutionOutput executionOutput;
        private readonly Hash outputHash;

        public VisualTestTraceOutput(UITest test = null)
        {
            if (test != null)
            {
                if (test.HasRun)
                    executionOutput = test.ExecutionOutput;
            }

            if (executionOutput != null)
                outputHash = executionOutput.TraceOutput.Hash;
        }

        public override bool IsIdenticalTo(VisualTraceOutput other)
        {
            var typedOther = other as VisualTestTraceOutput;
            if (typedOther == null)
                return false;

            // Two instances for tests with no output compare as identical. An instance with output
            // and one without never do.
            if (typedOther.executionOutput == null && executionOutput == null)
                return true;

            if (typedOther.executionOutput == null || executionOutput == null)
                return false;

            return (typedOther.outputHash == outputHash) && typedOther.executionOutput.ExecutedOnNode == executionOutput.ExecutedOnNode;
        }

        protected override LinkedOutputText GetTextToDisplay()
        {
            if (executionOutput == null)
                return new LinkedOutputText();

            var textLinker = new TestOutputTextLinker();
            var allText = executionOutput.TraceOutput.GetText();
            var outputText = textLinker.FormatTestOutputText(allText, executionOutput.ExceptionWording);

            // When the grid is active, the text is prefixed with the node that ran the test. This
            // matches the node comparison in IsIdenticalTo, since identical traces from different
            // nodes display differently.
            if (ServiceLocator.Get<IClientConfig>().GridIsActive())
                outputText.PrependText(ResTestTree.Node + executionOutput.ExecutedOnNode + ResTestTree.Colon);

            return outputText;
        }
    }
}
