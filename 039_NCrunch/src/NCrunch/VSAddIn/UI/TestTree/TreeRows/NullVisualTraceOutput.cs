/*
 * Supplies an empty trace text for rows that have nothing to show.
 */
namespace nCrunch.VSAddIn.UI.TestTree.TreeRows
{
    public class NullVisualTraceOutput : VisualTraceOutput
    {
        protected override LinkedOutputText GetTextToDisplay()
        {
            return new LinkedOutputText();
        }
    }
}
