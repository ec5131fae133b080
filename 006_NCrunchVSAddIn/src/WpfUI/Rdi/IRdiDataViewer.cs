/*
 * Declares building a WPF pane that shows collected log bytes in the given foreground and
 * background colours.
 */
using System.Windows;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
  public interface IRdiDataViewer
  {
    UIElement CreateViewingPane( byte[] collectedDataFromLog, Core.LightweightColor foregroundColor, Core.LightweightColor backgroundColor );
  }
}
