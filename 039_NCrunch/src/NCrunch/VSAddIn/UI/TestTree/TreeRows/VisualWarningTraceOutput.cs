/*
 * Renders a warning's description, then a blank line, then a link that hides the warning.
 */
namespace nCrunch.VSAddIn.UI.TestTree.TreeRows
{
    using nCrunch.VSAddIn.UI.TestTree.EmbeddedLinks;
    using nCrunch.Client.Model;

    public class VisualWarningTraceOutput : VisualTraceOutput
    {
        private readonly UIWarning warning;

        public VisualWarningTraceOutput(UIWarning warning)
        {
            this.warning = warning;
        }

        protected override LinkedOutputText GetTextToDisplay()
        {
            // The description is used as a format string only when HintText is set, with the hint
            // filling its placeholder. Otherwise the description is shown as it is.
            var description = warning.HintText == null ? warning.Warning.Description : string.Format(warning.Warning.Description, warning.HintText);
            var outputText = new LinkedOutputText();
            outputText.AppendText(description).AppendLineEnding().AppendLineEnding();
            outputText.AppendStaticLink(new HideWarningLink(warning));
            return outputText;
        }
    }
}
