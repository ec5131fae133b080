/*
 * Image drawn in a runtime data overlay at a code line that, when clicked, asks the overlay to
 * navigate to a called scope frame. It starts with a placeholder tool tip. SetCallTargetFrame
 * later supplies the target, colour and optional error message, which select an arrow or a cross
 * drawing and the cursor. MapIndexes keeps its line and horizontal position in step with document
 * edits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.RuntimeDataInspection;
using Cursors = System.Windows.Input.Cursors;
using Point = System.Windows.Point;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiForwardNavigationButton : Image, IRdiRenderableElement
    {
        /// <summary>
        /// Unset until SetCallTargetFrame is called; while it is null, clicks do nothing.
        /// </summary>
        private RdiScopeFrameIdentifier _callTargetFrame;
        private readonly RdiRenderingSystem _renderingSystem;
        private readonly int _columnIndex;
        private readonly RdiToolTip _toolTip;

        public RdiForwardNavigationButton(RdiRenderingSystem renderingSystem, int lineIndex, int columnIndex, double left, double width)
        {
            _renderingSystem = renderingSystem;
            _columnIndex = columnIndex;
            LineIndex = lineIndex;
            Left = left;
            Width = width;
            // Half a text line tall; SetCallTargetFrame renders the drawings at this width and
            // height.
            Height = renderingSystem.LineHeight/2;

            _toolTip = new RdiToolTip(this, _renderingSystem) {ToolTip = "Include located values"};
        }

        public void SetCallTargetFrame(RdiScopeFrameIdentifier callTargetFrame, LightweightColor color, string errorMessage)
        {
            Color = color;
            _callTargetFrame = callTargetFrame;

            // An empty or null message gives an arrow and a hand cursor; otherwise the message
            // becomes the tool tip over a cross with the normal cursor. The target is stored in
            // both cases, so a click still navigates if a target was given.
            if (errorMessage.IsEmptyOrNull())
            {
                _toolTip.ToolTip = "Go to called frame";
                Source = RdiOverlayDrawings.GetNavigateToFrameArrow(color, Width, Height);
                Cursor = Cursors.Hand;
            }
            else
            {
                _toolTip.ToolTip = errorMessage;
                Source = RdiOverlayDrawings.GetNavigateToFrameCross(color, Width, Height);
                Cursor = Cursors.Arrow;
            }

            Visibility = Visibility.Visible;
        }

        public void NavigateToTarget()
        {
            if (_callTargetFrame.IsNull())
                return;

            _renderingSystem.Overlay.NavigateToScopeFrame(_callTargetFrame);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Marked handled so elements further along the route do not also act on the press.
            e.Handled = true;
            NavigateToTarget();
        }

        public int LineIndex { get; private set; }

        public double Left { get; private set; }

        public bool VisibleByDefault
        {
            get { return true; }
        }

        public LightweightColor Color { get; private set; }

        public void Hide()
        {
            Visibility = Visibility.Hidden;
        }

        public void MapIndexes(DocumentLineMap map, DocumentLineColumnMap columnMap)
        {
            // The line always follows the line map. Left is recomputed only when a column map is
            // given, from the mapped line and the column index captured at construction, which
            // itself is never updated.
            LineIndex = map.GetUpdatedLineForLine(LineIndex);
            if (columnMap != null)
            {
                Left = _renderingSystem.GetXPositionOfTextCharacter(LineIndex, columnMap.GetUpdatedColumnForColumn(_columnIndex));
            }
        }

        public int ZIndex
        {
            // Fixed stacking order of 10 among renderable elements, with no vertical offset.
            get { return 10; }
        }

        public double VerticalOffset
        {
            get { return 0; }
        }
    }
}
