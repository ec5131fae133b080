/*
 * Base class for trace output. TraceOutputText builds its text through GetTextToDisplay once and
 * caches it for later reads. IsIdenticalTo returns false unless a subclass overrides it.
 */
namespace nCrunch.VSAddIn.UI.TestTree.TreeRows
{
    public abstract class VisualTraceOutput
    {
        private LinkedOutputText outputText;

        protected abstract LinkedOutputText GetTextToDisplay();

        public virtual bool IsIdenticalTo(VisualTraceOutput other)
        {
            return false;
        }

        public LinkedOutputText TraceOutputText => outputText ?? (outputText = GetTextToDisplay());
    }
}
