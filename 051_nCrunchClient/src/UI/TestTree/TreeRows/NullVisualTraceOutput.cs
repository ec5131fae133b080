namespace nCrunch.Client.UI.TestTree.TreeRows
{
    /// <summary>
    /// This fake trace output is used when no trace output is available.
    /// </summary>
    public class NullVisualTraceOutput : VisualTraceOutput
    {
        /// <summary>
        /// A new empty text on each call, so callers may append to it.
        /// </summary>
        protected override LinkedOutputText GetTextToDisplay()
        {
            return new LinkedOutputText();
        }
    }
}
