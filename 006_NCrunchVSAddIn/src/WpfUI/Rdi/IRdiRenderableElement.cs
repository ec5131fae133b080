/*
 * Declares an element's placement (left offset, line index, z order, vertical offset, default
 * visibility) and remapping its indexes through line and column maps.
 */
using nCrunch.Core.ChangeTracking;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
  public interface IRdiRenderableElement
  {
    double Left { get; }
    int LineIndex { get; }
    bool VisibleByDefault { get; }
    int ZIndex { get; }
    double VerticalOffset { get; }

    void MapIndexes( DocumentLineMap lineMap, DocumentLineColumnMap columnMap );
  }
}
