/*
 * Draws a control-flow marker image beside a code line in the runtime data inspection overlay, and
 * manages the popups that show that line's execution data. SetVisibleDetails stores the line
 * details, frame and data values, and builds the normal drawing plus a highlight specification; it
 * must run before highlighting or opening a popup, since those read what it stores. Moving the
 * mouse over the marker arms a popup opener whose callback creates a fresh attached popup, and
 * leaving the marker removes it and clears the highlight unless the cursor has moved onto a popup.
 * Detached popups are kept in a list and go on receiving updated details until closed. MapIndexes
 * shifts the marker after document edits and hides it when it no longer has a valid place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.Configuration;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.VSAddIn.WpfUI.CoverageMarkers;
using Image=System.Windows.Controls.Image;
using Point=System.Windows.Point;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiControlFlowMarker : Image, IRdiRenderableElement
    {
        private readonly SecondaryMarkerColorCalculator _secondaryColorCalculator;
        /// <summary>
        /// Ensures the drawing's bounds offset is added to Left only once, even though
        /// SetVisibleDetails is called on every data refresh.
        /// </summary>
        private bool _leftAdjusted;
        private RdiControlFlowLineDetails _details;
        private IEnumerable<RdiDataPointValue> _dataValues;
        private readonly RdiRenderingSystem _renderingSystem;
        private RdiScopeFrame _frame;
        private readonly RdiPopupOpener _popupOpener;
        private MarkerDrawing _markerDrawing;
        private MarkerDrawingSpecification _highlightMarkerSpecification;
        /// <summary>
        /// Built lazily from _highlightMarkerSpecification on the first highlight, then reused.
        /// </summary>
        private MarkerDrawing _highlightedMarkerDrawing;
        /// <summary>
        /// Popups the user has detached from the marker; each stays in this list until ClosePopup
        /// removes it.
        /// </summary>
        private readonly List<RdiControlFlowPopup> _detachedPopups;

        public RdiControlFlowMarker(
            RdiRenderingSystem renderingSystem,
            Compiler.RuntimeDataInspection.RdiControlFlowLineDurableId id,
            int lineIndex, double left, bool leftPositionIsEstimate)
        {
            Id = id;
            LineIndex = lineIndex;
            Left = left;
            LeftPositionIsEstimate = leftPositionIsEstimate;

            _renderingSystem = renderingSystem;

            // Hack to save mouse move events being broadcast to parent when cursor is over the marker
            Cursor = Cursors.Arrow;

            _secondaryColorCalculator = new SecondaryMarkerColorCalculator();
            // The opener's callback is what shows the attached popup once hovering has armed it.
            _popupOpener = new RdiPopupOpener(this, 
                () =>
                    {
                        SetPopupVisibility(true);
                    }, renderingSystem);

            _detachedPopups = new List<RdiControlFlowPopup>();
        }

        public RdiControlFlowPopup AttachedPopup { get; set; }

        public double Left { get; set; }
        public int LineIndex { get; set; }
        public bool VisibleByDefault => true;

        public bool LeftPositionIsEstimate { get; set; }

        public RdiControlFlowConnection OriginConnection { get; set; }
        public RdiControlFlowConnection DestinationConnection { get; set; }

        public Compiler.RuntimeDataInspection.RdiControlFlowLineDurableId Id { get; }

        public void ClosePopup(RdiControlFlowPopup popup)
        {
            // The highlight is cleared only when the attached popup closes while the cursor is off
            // the marker; otherwise a hovered marker would lose its highlight.
            if (popup == AttachedPopup && !_renderingSystem.IsMouseOver(this))
                SetHighlightState(false);

            _detachedPopups.Remove(popup);
        }

        public void DetachPopup(RdiControlFlowPopup popup)
        {
            if (AttachedPopup == popup)
                AttachedPopup = null;

            // The Contains check keeps each popup in the list once, so it gets one update per
            // SetVisibleDetails call.
            if(!_detachedPopups.Contains(popup))
                _detachedPopups.Add(popup);
        }

        public void SetVisibleDetails(RdiControlFlowLineDetails details, RdiScopeFrame frame, IEnumerable<RdiDataPointValue> dataValues, bool markerRequiresHighlight)
        {
            _dataValues = dataValues;
            _details = details;
            _frame = frame;

            Color = markerRequiresHighlight ? _renderingSystem.HighlightColor : _renderingSystem.ActiveMarkerColor;

            // The style is Full when any data value is dislocated in the presentable frame and
            // Partial otherwise, so an empty value set gives Partial. The secondary colour is
            // derived from the line's execution time.
            var specification = new MarkerDrawingSpecification(
                dataValues.Any(v => _renderingSystem.Overlay.PresentableFrame.DataPointIsDislocated(v))
                    ? CoverageMarkerStyle.Full
                    : CoverageMarkerStyle.Partial,
                false,
                false,
                _renderingSystem.LineHeight,
                0,
                Color,
                _secondaryColorCalculator.CalculateSecondaryMarkerColor(Color, _details.ExecutionTime),
                Color,
                Color,
                _renderingSystem.GetBoundaryHeightScale());

            _markerDrawing = ServiceLocator.Get<IMarkerDrawingFactory>().GetDrawingBySpecification(specification);

            // Copies the style, scope flags, boundary width and secondary colour of the normal
            // drawing, but uses the mouse-over colour wherever the normal drawing uses the marker
            // colour.
            _highlightMarkerSpecification = new MarkerDrawingSpecification(
                specification.Style,
                specification.IsScopeStart,
                specification.IsScopeEnd,
                _renderingSystem.LineHeight,
                specification.BoundaryWidth,
                _renderingSystem.MouseOverColor,
                specification.SecondaryColor,
                _renderingSystem.MouseOverColor,
                _renderingSystem.MouseOverColor,
                _renderingSystem.GetBoundaryHeightScale());

            Source = _markerDrawing.Image;

            // For example, an image 10 wide with a centre offset of 1 gives CenterX = 10 / 2 + 1 =
            // 6.
            CenterX = _markerDrawing.Image.Width / 2 + _markerDrawing.CenterXOffset;

            if (!_leftAdjusted)
            {
                // Shifts the marker by the left edge of the drawing's bounds; for example, Left
                // 100 with a bounds left of -3 becomes 97.
                Left += _markerDrawing.Image.Drawing.Bounds.Left;
                _leftAdjusted = true;
            }

            AttachedPopup?.SetVisibleDetails(details, dataValues);

            foreach (var popup in _detachedPopups)
                popup.SetVisibleDetails(details, dataValues);
        }

        public void Hide()
        {
            Visibility = Visibility.Hidden;
        }

		public void SetHighlightState(bool isHighlighted)
		{
		    // The connections to and from this marker are highlighted or cleared together with it.
		    OriginConnection?.SetHighlightState(isHighlighted);
		    DestinationConnection?.SetHighlightState(isHighlighted);

            if (isHighlighted)
            {
                if(_highlightedMarkerDrawing == null)
                    _highlightedMarkerDrawing = ServiceLocator.Get<IMarkerDrawingFactory>().GetDrawingBySpecification(_highlightMarkerSpecification);

                Source = _highlightedMarkerDrawing.Image;
            }
            else
            {
                Source = _markerDrawing.Image;
            }
		}

        public void SetPopupVisibility(bool isVisible)
        {
            if (isVisible)
            {
                // Removes any previous attached popup first, so repeated openings leave only one
                // on the overlay.
                if (AttachedPopup != null)
                    _renderingSystem.Overlay.Children.Remove(AttachedPopup);

                AttachedPopup = new RdiControlFlowPopup(_renderingSystem, this, _frame, LineIndex, Left);
                AttachedPopup.SetVisibleDetails(_details, _dataValues);

                _renderingSystem.Overlay.AddControlFlowMarkerLabel(AttachedPopup);
                AttachedPopup.Visibility = Visibility.Visible;
            }
            else
            {
                // Only the attached popup is removed; detached popups stay open.
                _renderingSystem.Overlay.RemoveControlFlowMarkerLabel(AttachedPopup);
            }
        }

        [SuppressMessage("ReSharper", "TailRecursiveCall")]
        protected override void OnMouseMove(MouseEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
	            // The popup opener is not armed while a drag is in progress.
	            if (!RdiDragAction.DragInProgress)
					_popupOpener.Set();
	            base.OnMouseMove(e);
            });
        }

        [SuppressMessage("ReSharper", "TailRecursiveCall")]
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                base.OnMouseEnter(e);

                // The finally block ensures EndUpdate is paired with BeginUpdate even if
                // highlighting throws.
                _renderingSystem.BeginUpdate();
                try
                {
                    SetHighlightState(true);
                }
                finally
                {
                    _renderingSystem.EndUpdate();
                }
            });
        }

        [SuppressMessage("ReSharper", "TailRecursiveCall")]
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
	            base.OnMouseLeave(e);

	            // If the cursor has moved onto a popup, the popup and the highlight are kept so
	            // the user can interact with it.
	            if (_renderingSystem.IsMouseNotOver<RdiControlFlowPopup>())
				{
					_renderingSystem.BeginUpdate();
					try
					{
						SetPopupVisibility(false);
						SetHighlightState(false);
					}
					finally
					{
						_renderingSystem.EndUpdate();
					}
				}
            });
        }

        public int ZIndex => 5;

        public double CenterX { get; private set; }
        public LightweightColor Color { get; private set; }

        public void MapIndexes(DocumentLineMap map, DocumentLineColumnMap columnMap)
        {
            LineIndex = map.GetUpdatedLineForLine(LineIndex);

            // When the column map is null or Empty, the existing Left is kept; otherwise the best
            // x position for the updated line is recomputed and may be an estimate.
            if (columnMap != null && !ReferenceEquals(columnMap, DocumentLineColumnMap.Empty))
            {
                bool isEstimate;
                Left = _renderingSystem.GetBestControlFlowMarkerXPosition(LineIndex, out isEstimate);
                LeftPositionIsEstimate = isEstimate;
            }

            // A negative line index or a non-positive x position leaves nowhere to draw, so the
            // marker is hidden; nothing here makes it visible again.
            if (LineIndex < 0 || Left <= 0)
                Visibility = Visibility.Hidden;
        }

        public double VerticalOffset => 0.0;
    }
}
