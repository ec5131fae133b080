/*
 * Draws a runtime-data-inspection control-flow marker as a WPF image on an editor overlay and
 * manages the detail popups opened from it. SetVisibleDetails stores the line details, frame and
 * data values and builds both a normal drawing and a mouse-over specification from the rendering
 * system's colours. Hovering swaps in the highlighted drawing, highlights the linked origin and
 * destination connections and starts the popup opener, while leaving closes the attached popup
 * unless the pointer has moved onto a popup. Detached popups are kept in a list and still receive
 * new details until closed. SetVisibleDetails must run before highlighting or opening a popup,
 * since both read what it stores.
 */
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.Configuration;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.VSAddIn.WpfUI.CoverageMarkers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiControlFlowMarker : System.Windows.Controls.Image, IRdiRenderableElement
    {
        private SecondaryMarkerColorCalculator _secondaryColorCalculator;
        /// <summary>
        /// Records that Left has already been shifted by the drawing's left bound, so repeated
        /// SetVisibleDetails calls shift it only once.
        /// </summary>
        private bool _leftAdjusted;
        private RdiControlFlowLineDetails _details;
        private IEnumerable<RdiDataPointValue> _dataValues;
        private RdiRenderingSystem _renderingSystem;
        private RdiScopeFrame _frame;
        private RdiPopupOpener _popupOpener;
        private MarkerDrawing _markerDrawing;
        private MarkerDrawingSpecification _highlightMarkerSpecification;
        private MarkerDrawing _highlightedMarkerDrawing;
        /// <summary>
        /// Popups no longer owned as AttachedPopup; they keep getting updated details until
        /// ClosePopup removes them.
        /// </summary>
        private readonly List<RdiControlFlowPopup> _detachedPopups;

        public RdiControlFlowMarker(  RdiRenderingSystem renderingSystem, RdiControlFlowLineDurableId id, int lineIndex, double left, bool leftPositionIsEstimate )
        {
            Id = id;
            LineIndex = lineIndex;
            Left = left;
            LeftPositionIsEstimate = leftPositionIsEstimate;

            _renderingSystem = renderingSystem;
            Cursor = System.Windows.Input.Cursors.Arrow;
            _secondaryColorCalculator = new SecondaryMarkerColorCalculator();
            // When the opener fires, it opens a fresh attached popup through
            // SetPopupVisibility(true).
            _popupOpener = new RdiPopupOpener( this, () => SetPopupVisibility( true ), renderingSystem );
            _detachedPopups = new List<RdiControlFlowPopup>();
        }

        public RdiControlFlowPopup AttachedPopup { get; set; }
        public double Left { get; set; }
        public int LineIndex { get; set; }
        public bool VisibleByDefault { get { return true; } }
        public bool LeftPositionIsEstimate { get; set; }
        public RdiControlFlowConnection OriginConnection { get; set; }
        public RdiControlFlowConnection DestinationConnection { get; set; }
        public RdiControlFlowLineDurableId Id { get; }

        /// <summary>
        /// The highlight is dropped only when the closed popup is the attached one and the pointer
        /// is not over the marker, so closing while hovering keeps the marker highlighted.
        /// </summary>
        public void ClosePopup( RdiControlFlowPopup popup )
        {
            if ( popup == AttachedPopup && !_renderingSystem.IsMouseOver( this ) )
                SetHighlightState( false );

            _detachedPopups.Remove( popup );
        }

        /// <summary>
        /// Moves the popup from attached ownership into the detached list; the Contains check stops
        /// a repeated detach from adding it twice and updating it twice.
        /// </summary>
        public void DetachPopup( RdiControlFlowPopup popup )
        {
            if ( AttachedPopup == popup )
                AttachedPopup = null;

            if ( !_detachedPopups.Contains( popup ) )
                _detachedPopups.Add( popup );
        }

        public void SetVisibleDetails( RdiControlFlowLineDetails details, RdiScopeFrame frame, IEnumerable<RdiDataPointValue> dataValues, bool markerRequiresHighlight )
        {
            _dataValues = dataValues;
            _details = details;
            _frame = frame;

            if ( markerRequiresHighlight )
                Color = _renderingSystem.HighlightColor;
            else
                Color = _renderingSystem.ActiveMarkerColor;

            // Triple-notch style is chosen when any data value is dislocated in the presentable
            // frame; with no data values, Any is false and the default style is used.
            var markerDrawingSpecification = new MarkerDrawingSpecification(
                dataValues.Any( v => _renderingSystem.Overlay.PresentableFrame.DataPointIsDislocated( v ) ) ? CoverageMarkerStyle.TripleNotchScopeStart : CoverageMarkerStyle.Default,
                false,
                false,
                _renderingSystem.LineHeight,
                0,
                Color,
                _secondaryColorCalculator.CalculateSecondaryMarkerColor( Color, _details.ExecutionTime ),
                Color,
                Color,
                _renderingSystem.GetBoundaryHeightScale() );

            _markerDrawing = ServiceLocator.Get<IMarkerDrawingFactory>().GetDrawingBySpecification( markerDrawingSpecification );

            // The highlight specification copies style, scope flags, boundary width and secondary
            // colour from the normal one but swaps the other colours for the mouse-over colour;
            // its drawing is fetched only on the first highlight.
            _highlightMarkerSpecification = new MarkerDrawingSpecification(
                markerDrawingSpecification.Style,
                markerDrawingSpecification.IsScopeStart,
                markerDrawingSpecification.IsScopeEnd,
                _renderingSystem.LineHeight,
                markerDrawingSpecification.BoundaryWidth,
                _renderingSystem.MouseOverColor,
                markerDrawingSpecification.SecondaryColor,
                _renderingSystem.MouseOverColor,
                _renderingSystem.MouseOverColor,
                _renderingSystem.GetBoundaryHeightScale() );

            Source = _markerDrawing.Image;
            // Centre is half the image width plus the drawing's offset, e.g. width 10 and offset
            // -1 give 4.
            CenterX = (_markerDrawing.Image.Width/2) + _markerDrawing.CenterXOffset;

            if ( !_leftAdjusted )
            {
                Left += _markerDrawing.Image.Drawing.Bounds.Left;
                _leftAdjusted = true;
            }

            // Pushes the new details to every open popup, attached or detached, so they match the
            // marker.
            if ( AttachedPopup != null )
                AttachedPopup.SetVisibleDetails( details, dataValues );

            foreach ( var popup in _detachedPopups )
                popup.SetVisibleDetails( details, dataValues );
        }

        public void Hide()
        {
            Visibility = System.Windows.Visibility.Hidden;
        }

        public void SetHighlightState( bool isHighlighted )
        {
            OriginConnection?.SetHighlightState( isHighlighted );
            DestinationConnection?.SetHighlightState( isHighlighted );

            if ( isHighlighted )
            {
                // The highlighted drawing is created on first highlight and reused afterwards.
                if ( _highlightedMarkerDrawing == null )
                    _highlightedMarkerDrawing = ServiceLocator.Get<IMarkerDrawingFactory>().GetDrawingBySpecification( _highlightMarkerSpecification );

                Source = _highlightedMarkerDrawing.Image;
            }
            else
                Source = _markerDrawing.Image;
        }

        public void SetPopupVisibility( bool isVisible )
        {
            if ( isVisible )
            {
                // Any previous attached popup is taken off the overlay before it is replaced, so
                // only one attached popup shows at a time.
                if ( AttachedPopup != null )
                    _renderingSystem.Overlay.Children.Remove( AttachedPopup );

                AttachedPopup = new RdiControlFlowPopup( _renderingSystem, this, _frame, LineIndex, Left );
                AttachedPopup.SetVisibleDetails( _details, _dataValues );
                _renderingSystem.Overlay.AddControlFlowMarkerLabel( AttachedPopup );
                AttachedPopup.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                // Hiding removes the popup from the overlay but leaves AttachedPopup set.
                _renderingSystem.Overlay.RemoveControlFlowMarkerLabel( AttachedPopup );
            }
        }

        protected override void OnMouseMove( MouseEventArgs e )
        {
            ErrorHandler.DoWithErrorHandling( () => 
            {
                // Popups are not opened while a drag is in progress.
                if ( !RdiDragAction.DragInProgress )
                    _popupOpener.Set();

                base.OnMouseMove( e );
            } );
        }

        protected override void OnMouseEnter( MouseEventArgs e )
        {
            ErrorHandler.DoWithErrorHandling( () => 
            {
                base.OnMouseEnter( e );

                // Update calls are paired in try/finally so the batch is closed even if
                // highlighting throws.
                _renderingSystem.BeginUpdate();
                try
                {
                    SetHighlightState( true );
                }
                finally
                {
                    _renderingSystem.EndUpdate();
                }
            } );
        }

        protected override void OnMouseLeave( MouseEventArgs e )
        {
            ErrorHandler.DoWithErrorHandling(() => 
            {
                base.OnMouseLeave( e );

                // If the pointer moved onto a control-flow popup, both the popup and the highlight
                // stay.
                if ( _renderingSystem.IsMouseNotOver<RdiControlFlowPopup>() )
                {
                    _renderingSystem.BeginUpdate();
                    try
                    {
                        SetPopupVisibility( false );
                        SetHighlightState( false );
                    }
                    finally
                    {
                        _renderingSystem.EndUpdate();
                    }
                }
            } ); 
        }

        public int ZIndex { get { return 5; } }
        public double CenterX { get; private set; }
        public LightweightColor Color { get; private set; }

        public void MapIndexes( DocumentLineMap map, DocumentLineColumnMap columnMap )
        {
            // Follows the line through document edits; a removed line can map to a negative index.
            LineIndex = map.GetUpdatedLineForLine( LineIndex );

            // The X position is recomputed only when there is a non-empty column map; otherwise
            // Left keeps its previous value.
            if ( columnMap != null && columnMap != DocumentLineColumnMap.Empty )
            {
                bool leftPositionIsEstimate;
                Left = _renderingSystem.GetBestControlFlowMarkerXPosition( LineIndex, out leftPositionIsEstimate );
                LeftPositionIsEstimate = leftPositionIsEstimate;
            }

            // A negative line or non-positive X hides the marker; nothing in this method makes it
            // visible again.
            if ( LineIndex < 0 || Left <= 0 )
                Visibility = System.Windows.Visibility.Hidden;
        }

        public double VerticalOffset
        {
            get { return 0; }
        }
    }
}
