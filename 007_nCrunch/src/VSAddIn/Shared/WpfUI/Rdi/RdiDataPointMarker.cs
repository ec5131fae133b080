/*
 * Draws a clickable arrow marker for one runtime data point and links it to the label that shows
 * that point's value. Hovering over the marker shows its label, and leaving hides it again. A left
 * click publishes a request for the data point search popup. That request carries the marker's
 * screen position, the parent window handle, the tests, the data point id and a filter context
 * built from the component, line and document. The marker's image is only assigned by SetColor, so
 * it has no image source until SetColor is first called.
 */
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.VSAddIn.WpfUI;
using Microsoft.VisualStudio.Text.Formatting;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace nCrunch.VSAddIn.Shared.WpfUI.Rdi
{
    public class RdiDataPointMarker : Image, IRdiRenderableElement
    {
        private RdiDataPointDurableId _dataPointId;
        private TestName[] _tests;
        private ComponentUniqueName _componentUniqueName;
        private FilePath _overlayDocumentFilePath;
        /// <summary>
        /// Color drawn for the marker, and used by RdiFrameControls for the filter icon, whenever a
        /// data point filter is active.
        /// </summary>
        public static LightweightColor FilterColor = new LightweightColor(255, 0, 196, 186);

        private Core.RuntimeDataInspection.RdiDataPointFilter _currentFilter;
        private LightweightColor? _color;

        public RdiDataPointMarker(
            RdiDataPointLocation dataPointLocation,
            double left,
            TestName[] tests,
            RdiDataPointDurableId dataPointId,
            ComponentUniqueName componentUniqueName,
            FilePath overlayDocumentFilePath,
            Core.RuntimeDataInspection.RdiDataPointFilter currentFilter)
        {
            _dataPointId = dataPointId;
            _tests = tests;
            _componentUniqueName = componentUniqueName;
            _overlayDocumentFilePath = overlayDocumentFilePath;
            _currentFilter = currentFilter;

            DataPointLocation = dataPointLocation;
            Left = left;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Skips rebuilding the image when the color is unchanged; since _color starts null, the
        /// first call always builds it. While a filter is active the filter color is drawn instead,
        /// though the requested color is still stored for the comparison.
        /// </summary>
        public void SetColor(LightweightColor color)
        {
            if (color == _color)
            {
                return;
            }

            _color = color;
            Source = RdiOverlayDrawings.GetDataPointArrowMarker(_currentFilter == null ? _color.Value : FilterColor);
        }

        /// <summary>
        /// Label shown while the mouse is over the marker; when it is null, hovering changes
        /// nothing.
        /// </summary>
        public RdiDataPointLabel Label { get; set; }

        public RdiDataPointLocation DataPointLocation { get; private set; }

        public IWpfTextViewLine TextViewLine { get; set; }

        public double Left { get; private set; }

        public int LineIndex
        {
            get { return DataPointLocation.LineIndex; }
        }

        public bool VisibleByDefault
        {
            get { return true; }
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            if (Label != null)
                Label.Visibility = Visibility.Visible;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Marking the event handled stops it from routing further up the element tree.
            e.Handled = true;
            EventRouter.Publish(
                new RdiDataPointSearchPopupRequestedEvent(
                    WpfExtensions.GetLocationOnScreen(this).ToWinformsPoint(),
                    this.GetParentWindowHandle(),
                    new RdiDataPointSearchPopupInfo(
                        _tests,
                        _dataPointId,
                        new RdiDataPointFilterContext(_componentUniqueName, LineIndex, _overlayDocumentFilePath),
                        _currentFilter
                        )
                    ));
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (Label != null)
                Label.Visibility = Visibility.Hidden;
        }

        public void Hide()
        {
            Visibility = Visibility.Hidden;
        }
    }
}
