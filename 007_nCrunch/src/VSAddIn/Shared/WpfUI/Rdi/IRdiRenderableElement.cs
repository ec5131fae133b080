/*
 * Element drawn in a text view, placed by line index and left offset, possibly hidden by default.
 */
using Microsoft.VisualStudio.Text.Formatting;

namespace nCrunch.VSAddIn.Shared.WpfUI.Rdi
{
    public interface IRdiRenderableElement
    {
        double Left { get; }
        int LineIndex { get; }
        IWpfTextViewLine TextViewLine { get; set; }
        bool VisibleByDefault { get; }
    }
}
