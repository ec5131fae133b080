/*
 * Builds the trace text shown for a project row. When the component has never built successfully,
 * it starts with a build-failure notice and a troubleshooting link, followed by the component
 * state's own summary.
 */
namespace nCrunch.VSAddIn.UI.TestTree.TreeRows
{
    using ncrunch.Resources;
    using nCrunch.Client.Model;

    public class VisualComponentTraceOutput : VisualTraceOutput
    {
        private UIComponent uiComponent;

        public VisualComponentTraceOutput(UIComponent uiComponent)
        {
            this.uiComponent = uiComponent;
        }

        protected override LinkedOutputText GetTextToDisplay()
        {
            var outputText = new LinkedOutputText();

            // A build failure after an earlier successful build skips the notice and shows only
            // the state summary.
            if (uiComponent.State.isBuildFailure() && !uiComponent.SnapshotComponent.Config.PreviouslyBuiltSuccessfully)
                outputText.AppendText(ResTestTree.ProjectFailedToBuildCannotTest).AppendUrlLink(@"http://www.vendor.example/documentation/getting-started/troubleshooting").AppendLineEnding();

            uiComponent.State.ConstructStateSummary(outputText, uiComponent.SnapshotComponent);
            return outputText;
        }
    }
}
