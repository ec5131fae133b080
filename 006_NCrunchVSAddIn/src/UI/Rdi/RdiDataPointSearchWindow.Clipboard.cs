/*
 * Draws a custom runtime data value with the viewer registered for its data type handler, using
 * the IDE's current colours, and copies the picture to the clipboard.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.VSAddIn.WpfUI.Rdi;

namespace nCrunch.VSAddIn.UI.Rdi
{
    public partial class RdiDataPointSearchWindow
    {
        /// <summary>
        /// Puts the clicked custom data value on the clipboard as the picture its viewer draws.
        /// </summary>
        private void copyCustomDataToClipboard(RdiCustomDataTypePayload payload)
        {
            var viewingPane = DataViewersByDataTypeHandlerId[payload.RdiDataTypeHandlerId].CreateViewingPane(payload.CustomData, _colorCoordinator.CurrentForegroundColor, _colorCoordinator.CurrentBackgroundColor);
            // The pane is not hosted in any window, so it is measured with unlimited space and
            // then arranged at its desired size before it is captured.
            viewingPane.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            viewingPane.Arrange(new Rect(viewingPane.DesiredSize));
            Clipboard.SetImage((BitmapSource) viewingPane.CaptureAsImage());
        }
    }
}
