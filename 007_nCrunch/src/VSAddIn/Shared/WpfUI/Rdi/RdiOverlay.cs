/*
 * Draws runtime data inspection results as a canvas laid over a range of editor lines in a Visual
 * Studio text view: per-scope frame controls, value labels and markers for data points, and
 * forward navigation buttons for method call return values. The constructor attaches the overlay
 * to its parent, measures font and line metrics, suppresses editor tooltips and subscribes to
 * frame-selection and filter events; CloseOverlay undoes these steps.
 * PlaceVisualElementsForTopLevelFrame must run first, since it sets PresentableFrame, which
 * placement and event handling read; it walks the frame tree recursively, creating each control
 * lazily and caching it by durable id so later frame switches reuse it. AlignWithVisualLayout and
 * Reposition move everything when the view scrolls or re-lays out. A top-level frame or filter
 * change closes the overlay and publishes a request for a replacement, while a sub-level change
 * hides the old frame's elements and places the new one in place.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Settings;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;

namespace nCrunch.VSAddIn.Shared.WpfUI.Rdi
{
    /// <summary>
    /// Positioned at left 0 of the parent canvas and sized to the viewport width, covering the
    /// document lines StartLineIndex through EndLineIndex.
    /// </summary>
    public class RdiOverlay : Canvas
    {
        private IWpfTextView _textView;
        private RdiDescriptionPanel _descriptionPanel;
        /// <summary>
        /// Maps a document line index to an index into TextViewLines; callers treat results outside
        /// 0..Count-1 as off-screen.
        /// </summary>
        private Func<int, int> _mapLineToViewport;
        private Action _onClose;
        private SolidColorBrush _lineBrush;
        private Typeface _codeFont;
        private double _codeFontSize;
        private double _charWidth;
        private double _lineHeight;
        /// <summary>
        /// These four caches hold one control per durable id, so switching between sibling frames
        /// of a scope updates existing controls rather than adding duplicates to Children.
        /// </summary>
        private Dictionary<RdiDataPointDurableId, RdiDataPointLabel> _dataPointLabelsById = new Dictionary<RdiDataPointDurableId, RdiDataPointLabel>();
        private Dictionary<RdiDataPointDurableId, RdiDataPointMarker> _dataPointMarkersById = new Dictionary<RdiDataPointDurableId, RdiDataPointMarker>();
        private Dictionary<RdiDataPointDurableId, RdiForwardNavigationButton> _navigationButtonsById = new Dictionary<RdiDataPointDurableId, RdiForwardNavigationButton>();
        private Dictionary<RdiScopeDurableId, RdiFrameControls> _scopeControlsById = new Dictionary<RdiScopeDurableId, RdiFrameControls>();
        /// <summary>
        /// Read once at construction, so a later settings change does not affect an open overlay.
        /// </summary>
        private bool _autoAdjustMarkerColors;
        private LightweightColor _foregroundColor;
        private VsToolTipSuppressor _toolTipSuppressor;

        /// <summary>
        /// Holds at most one filter per data point while changes arrive through
        /// rdiDataPointFilterAdded, and is replaced wholesale by
        /// PlaceVisualElementsForTopLevelFrame.
        /// </summary>
        public List<RdiDataPointFilter> ActiveFilters = new List<RdiDataPointFilter>();

        public RdiOverlay(FilePath documentFilePath, Canvas parent, IWpfTextView textView, IEditorFormatMap editorFormatMap, LightweightColor foregroundColor, int startLineIndex, int endLineIndex, Func<int, int> mapLineToViewport, Action onClose)
        {
            DocumentFilePath = documentFilePath;
            UseDarkColor = !foregroundColor.IsDark;
            _foregroundColor = foregroundColor;
            _autoAdjustMarkerColors = ServiceLocator.Get<nCrunch.Client.Settings.ClientSettings>().AutoAdjustMarkerColors.Get();
            
            _textView = textView;
            _onClose = onClose;
            _mapLineToViewport = mapLineToViewport;

            // Alpha 25 out of 255 gives a faint tint of the foreground colour; freezing makes the
            // brush immutable so WPF can share it.
            this.Background = new SolidColorBrush( Color.FromArgb( 25, foregroundColor.Red, foregroundColor.Green, foregroundColor.Blue ) );
            this.Background.Freeze();
            
            _lineBrush = new SolidColorBrush( Color.FromArgb( 255, foregroundColor.Red, foregroundColor.Green, foregroundColor.Blue ) );
            _lineBrush.Freeze();
            
            setFontDetailsFromVs( editorFormatMap );

            StartLineIndex = startLineIndex;
            EndLineIndex = endLineIndex;

            parent.Children.Add( this );
            
            SetLeft( this, 0 );
            // Metrics are taken from the lines currently rendered in the view, so they reflect the
            // editor's layout at construction time.
            _lineHeight = findMostNormalLineHeight();
            _charWidth = findNormalCharWidth();

            // Tooltips stay suppressed for the overlay's lifetime and are restored in
            // CloseOverlay.
            _toolTipSuppressor = new VsToolTipSuppressor( textView );
            _toolTipSuppressor.SuppressToolTips();

            // Handlers are marshalled to the main thread because they create, move and remove WPF
            // elements.
            EventRouter.SubscribeTo<RdiFrameSelectedByUserEvent>( rdiFrameSelectedByUser, EventSubscriptionThread.MainThread );
            EventRouter.SubscribeTo<RdiDataPointFilterAddedEvent>( rdiDataPointFilterAdded, EventSubscriptionThread.MainThread );
        }

        /// <summary>
        /// Picks the longest visible line (the first one wins among equal lengths, since only a
        /// strictly longer line replaces it) and divides its rendered width by its character count;
        /// for example, 368 units over 40 characters gives 9.2. Falls back to 9.2 when no lines are
        /// visible or the longest is empty.
        /// </summary>
        private double findNormalCharWidth()
        {
            ITextViewLine candidate = null;

            foreach ( var line in _textView.TextViewLines )
            {
                if ( candidate != null )
                {
                    if ( line.Extent.Length <= candidate.Extent.Length )
                        continue;
                }

                candidate = line;
            }

            if ( candidate == null || candidate.Extent.Length == 0 )
                return 9.2f;

            return candidate.Width/candidate.Extent.Length;
        }

        /// <summary>
        /// Counts how many visible lines have each height and returns the most common one; for
        /// heights 15, 15, 15 and 20 it returns 15. Returns 11 when no lines are visible.
        /// </summary>
        private double findMostNormalLineHeight()
        {
            var candidates = new Dictionary<double, int>(4);

            foreach ( var line in _textView.TextViewLines )
            {
                int existingValue;

                if ( candidates.TryGetValue( line.Height, out existingValue ) )
                    candidates[ line.Height ] = existingValue + 1;
                else
                    candidates[ line.Height ] = 1;
            }

            if ( candidates.Count == 0 )
                return 11;

            return candidates.OrderByDescending( l => l.Value ).First().Key;
        }

        /// <summary>
        /// Removal and the _onClose callback happen only while the overlay still has a parent, so a
        /// second call does not invoke _onClose again, though tooltip restoration and
        /// unsubscription run each time. The cast relies on the parent being the Canvas passed to
        /// the constructor.
        /// </summary>
        public void CloseOverlay()
        {
            if ( Parent != null )
            {
                ((Canvas) Parent).Children.Remove( this );
                _onClose();
            }

            _toolTipSuppressor.RestoreToolTips();

            EventRouter.UnsubscribeFrom<RdiDataPointFilterAddedEvent>( rdiDataPointFilterAdded );
            EventRouter.UnsubscribeFrom<RdiFrameSelectedByUserEvent>( rdiFrameSelectedByUser );
        }

        public PresentableRdiScopeFrame PresentableFrame { get; set; }
        public bool UseDarkColor { get; set; }
        public FilePath DocumentFilePath { get; set; }
        public RdiMessageLabel WarningMessagePopup { get; set; }

        /// <summary>
        /// PointToScreen yields device pixels; TransformFromDevice converts them to
        /// device-independent units. The overlay must still be connected to a presentation source
        /// for this to work.
        /// </summary>
        public Point GetOverlayPositionOnScreen()
        {
            var origin = PointToScreen( new Point( 0, 0 ) );
            return PresentationSource.FromVisual( this ).CompositionTarget.TransformFromDevice.Transform( origin );
        }
        
        private void setFontDetailsFromVs( IEditorFormatMap editorFormatMap )
        {
            // Reads the format map's DefaultTextProperties by reflection, so the runtime type must
            // expose a property with that name.
            var defaultProperties = (TextFormattingRunProperties)editorFormatMap.GetType().GetProperty( "DefaultTextProperties" ).GetValue( editorFormatMap, null );

            _codeFont = defaultProperties.Typeface;
            _codeFontSize = defaultProperties.FontRenderingEmSize;
        }

        public int StartLineIndex { get; private set; }

        public int EndLineIndex { get; private set; }

        public void AlignWithVisualLayout()
        {
            // Requires at least one rendered line in the view.
            var firstViewportLine = _textView.TextViewLines[ 0 ];
            var lastViewportLine = _textView.TextViewLines[ _textView.TextViewLines.Count - 1 ];

            var firstLine = firstViewportLine.Snapshot.GetLineFromPosition( firstViewportLine.Start ).LineNumber;
            var lastLine = lastViewportLine.Snapshot.GetLineFromPosition( lastViewportLine.Start ).LineNumber;

            var firstOverlayViewportLine = StartLineIndex - firstLine;
            var lastOverlayViewportLine = EndLineIndex - firstLine;

            if ( firstOverlayViewportLine >= _textView.TextViewLines.Count || lastOverlayViewportLine < 0 )
            {
                Visibility = Visibility.Hidden;
                return;
            }

            var firstViewportIndexWithinOverlay = Math.Max( 0, firstOverlayViewportLine );
            var lastViewportIndexWithinOverlay = Math.Min( _textView.TextViewLines.Count - 1, lastOverlayViewportLine );

            var firstRenderedLine = _textView.TextViewLines[ firstViewportIndexWithinOverlay ];
            var lastRenderedLine = _textView.TextViewLines[ lastViewportIndexWithinOverlay ];
            var overlayHeight = lastRenderedLine.Bottom - firstRenderedLine.Top;

            // Line Top is in view coordinates, so subtracting ViewportTop gives a position
            // relative to the visible area.
            Reposition( firstRenderedLine.Top - _textView.ViewportTop, overlayHeight );

            Visibility = Visibility.Visible;
        }

        /// <summary>
        /// SetTop must happen before realignment because convertLineIndexToVerticalPosition reads
        /// the overlay's own top when placing each child.
        /// </summary>
        public void Reposition( double top, double height )
        {
            Width = _textView.ViewportWidth;
            Height = height;

            SetTop( this, top );

            foreach ( var label in _dataPointLabelsById.Values )
                alignRenderableElementWithViewport( label );

            foreach ( var frame in _scopeControlsById.Values )
                alignRenderableElementWithViewport( frame );

            foreach ( var marker in _dataPointMarkersById.Values )
                alignRenderableElementWithViewport( marker );
            
            foreach ( var marker in _navigationButtonsById.Values )
                alignRenderableElementWithViewport( marker );

            if ( _descriptionPanel != null )
                alignRenderableElementWithViewport( _descriptionPanel );
        }

        /// <summary>
        /// Returns a child's top relative to the overlay; for example, a line top of 420,
        /// ViewportTop 400 and overlay top 10 give 10. The mapped line must be in range.
        /// </summary>
        private double convertLineIndexToVerticalPosition( int lineIndex )
        {
            var line = _textView.TextViewLines[ _mapLineToViewport( lineIndex ) ];

            var overlayTop = GetTop( this );

            return line.Top - _textView.ViewportTop - overlayTop;
        }

        /// <summary>
        /// Measures first so DesiredSize is available to callers. Elements whose line is
        /// off-screen, or whose left edge has scrolled past the left of the viewport, are hidden.
        /// Otherwise the final visibility comes from VisibleByDefault, overriding any visibility
        /// the caller set beforehand.
        /// </summary>
        private void alignRenderableElementWithViewport( IRdiRenderableElement renderableElement )
        {
            var renderable = (UIElement) renderableElement;

            renderable.Measure( new Size( double.MaxValue, double.MaxValue ) );

            var viewportLineIndex = _mapLineToViewport( renderableElement.LineIndex );
            if ( viewportLineIndex < 0 || viewportLineIndex >= _textView.TextViewLines.Count )
            {
                renderable.Visibility = Visibility.Hidden;
                return;
            }

            // Element Left is in text coordinates, so horizontal scrolling is removed here.
            var left = renderableElement.Left - _textView.ViewportLeft;

            if ( left < 0 )
            {
                renderable.Visibility = Visibility.Hidden;
                return;
            }

            var line = _textView.TextViewLines[ viewportLineIndex ];
            var verticalPosition = convertLineIndexToVerticalPosition( renderableElement.LineIndex );

            Canvas.SetTop( renderable, verticalPosition );
            Canvas.SetLeft( renderable, left );
            Canvas.SetZIndex( renderable, 1 );
            
            renderableElement.TextViewLine = line;

            if ( renderableElement.VisibleByDefault )
                renderable.Visibility = Visibility.Visible;
            else
                renderable.Visibility = Visibility.Hidden;
        }

        private void rdiDataPointFilterAdded( RdiDataPointFilterAddedEvent e )
        {
            // Replaces any existing filter for the same data point before adding the new one.
            ActiveFilters.RemoveAll( f => f.DataPoint == e.Filter.DataPoint );
            ActiveFilters.Add( e.Filter );

            // Filters change the recorded data, so the whole overlay is reloaded starting from
            // frame index 0.
            requestTopLevelScope( 0 );
        }

        public void ResetFilters()
        {
            ActiveFilters.Clear();

            requestTopLevelScope( 0 );
        }

        /// <summary>
        /// Ignores events when nothing is shown, when they target another document, or when they
        /// name a scope without controls here.
        /// </summary>
        private void rdiFrameSelectedByUser( RdiFrameSelectedByUserEvent e )
        {
            if ( PresentableFrame == null )
                return;

            if ( (DiskPath)PresentableFrame.SelectedLine.DocumentFilePath != (DiskPath)e.DocumentFilePath )
                return;

            var frameControls = _scopeControlsById.TryGet( e.ScopeId );
            if ( frameControls == null )
                return;

            // FrameNumber is 1-based. A top-level change needs a freshly requested frame, while a
            // sub-level change switches among siblings that are already loaded.
            if ( frameControls.IsTopLevelScope )
                requestTopLevelScope( (uint) ( e.FrameNumber - 1 ) );
            else
                changeSubLevelScope( frameControls.SiblingFrames, e.FrameNumber - 1, frameControls.CurrentIndex );
        }

        private void requestTopLevelScope( uint frameIndex )
        {
            // The screen position is read before CloseOverlay detaches the overlay from the visual
            // tree, which would make it unmappable.
            var screenPosition = GetOverlayPositionOnScreen();

            CloseOverlay();

            // With more than one test under aggregation, an aggregated request is published;
            // otherwise the request names the single test through Test.Value.
            if ( PresentableFrame.TestsUnderAggregation.Length > 1 )
            {
                EventRouter.Publish( new RdiScopeFrameAggregationRequestedEvent(
                    PresentableFrame.TestsUnderAggregation,
                    PresentableFrame.SelectedLine,
                    frameIndex,
                    ActiveFilters.ToArray(),
                    new System.Drawing.Point( (int) screenPosition.X, (int) screenPosition.Y ),
                    Guid.NewGuid() ) );
            }
            else
            {
                EventRouter.Publish( new RdiScopeFrameRequestedEvent(
                    new UiScopeFrameIdentifier( 
                        PresentableFrame.SelectedLine, 
                        frameIndex,
                        PresentableFrame.Test.Value.TestName ), 
                    ActiveFilters.ToArray(), 
                    new System.Drawing.Point( (int) screenPosition.X, (int) screenPosition.Y ),
                    Guid.NewGuid() ) );
            }
        }

        /// <summary>
        /// Hides the old frame and its subframes, then places the new frame. Controls shared by
        /// durable id are made visible again, and labels receive the new values through SetValue.
        /// </summary>
        private void changeSubLevelScope( IList<RdiScopeFrame> frames, int newFrameIndex, int oldFrameIndex )
        {
            var oldFrame = frames[ oldFrameIndex ];
            hideVisualElementsForFrame( oldFrame );

            var newFrame = frames[ newFrameIndex ];
            placeVisualElementsForFrameSet( newFrame, frames, newFrameIndex, frames.Count );
        }

        /// <summary>
        /// Passed as the callback to forward navigation buttons; the overlay closes before the
        /// navigation request is published.
        /// </summary>
        public void NavigateToScopeFrame( RdiScopeFrameIdentifier frameId )
        {
            CloseOverlay();
            
            EventRouter.Publish( new NavigateToRdiScopeFrameRequestedEvent( frameId, PresentableFrame.Test.Value.TestName, Guid.NewGuid() ) );
        }

        /// <summary>
        /// Mirrors createMarkersForDataPoints: return values map to navigation buttons and other
        /// data points map to a label and a marker. Recurses through all subframes.
        /// </summary>
        private void hideVisualElementsForFrame( RdiScopeFrame frame )
        {
            var scopeControls = _scopeControlsById.TryGet( frame.Scope.DurableId );
            if ( scopeControls != null )
                scopeControls.Hide();

            foreach ( var dataValue in frame.DataValues )
            {
                if ( dataValue.DataPoint.Reference.Type == RdiDataReferenceType.MethodCallReturnValue )
                {
                    var navigationButton = _navigationButtonsById.TryGet( dataValue.DataPoint.DurableId );
                    if ( navigationButton != null )
                        navigationButton.Hide();
                }
                else
                {
                    var dataPointLabel = _dataPointLabelsById.TryGet( dataValue.DataPoint.DurableId );
                    if ( dataPointLabel != null )
                        dataPointLabel.Hide();

                    var dataPointMarker = _dataPointMarkersById.TryGet( dataValue.DataPoint.DurableId );
                    if ( dataPointMarker != null )
                        dataPointMarker.Hide();
                }
            }

            foreach ( var subFrame in frame.SubFrames )
                hideVisualElementsForFrame( subFrame );
        }

        /// <summary>
        /// Entry point after construction. An aggregated frame gets a description panel one line
        /// above the overlay's first line. The top frame is placed with no sibling list, using its
        /// flat index and flat frame count.
        /// </summary>
        public void PlaceVisualElementsForTopLevelFrame( PresentableRdiScopeFrame presentableFrame, RdiDataPointFilter[] filters )
        {
            PresentableFrame = presentableFrame;
            ActiveFilters = filters.ToList();

            if ( presentableFrame.TestsUnderAggregation.Length > 1 )
            {
                _descriptionPanel = new RdiDescriptionPanel( StartLineIndex - 1, this, presentableFrame.Test.Value );

                Children.Add( _descriptionPanel );
                
                alignRenderableElementWithViewport( _descriptionPanel );   
            }

            placeVisualElementsForFrameSet( presentableFrame.TopFrame, null, (int) presentableFrame.TopFrame.FlatScopeFrameIndex, (int) presentableFrame.TopFrame.TotalFlatFrameCountForScope );
        }

        /// <summary>
        /// Uses the left edge of the character's marker geometry, falling back to _charWidth times
        /// the column when the line is off-screen or the column lies at or past the line's end; for
        /// example, column 12 at width 9.2 gives 110.4.
        /// </summary>
        private double getXPositionOfTextCharacter( int lineIndex, int columnIndex )
        {
            var translatedLineIndex = _mapLineToViewport( lineIndex );

            var defaultPosition = _charWidth*columnIndex;

            if ( translatedLineIndex < 0 || translatedLineIndex >= _textView.TextViewLines.Count )
                return defaultPosition;
            
            var viewportLine = _textView.TextViewLines[ translatedLineIndex ];

            if ( viewportLine.Start.Position + columnIndex >= viewportLine.End.Position )
                return defaultPosition;
            
            var lineMarkerGeometry = _textView.TextViewLines.GetLineMarkerGeometry( viewportLine.GetTextElementSpan( new SnapshotPoint( _textView.TextSnapshot, viewportLine.Start.Position + columnIndex ) ) );

            var location = lineMarkerGeometry.Bounds;

            return location.Left;
        }

        /// <summary>
        /// Frame controls are created once per scope, together with a warning label one line below
        /// the scope's start line. The sibling status, position and warning message are refreshed
        /// on every call. Subframes are then placed recursively.
        /// </summary>
        private void placeVisualElementsForFrameSet( RdiScopeFrame selectedFrame, IList<RdiScopeFrame> frameSiblings, int selectedFramePosition, int totalFrameCountForScope )
        {

            var viewportLines = _textView.TextViewLines;

            var topLevel = selectedFrame == PresentableFrame.TopFrame;
            // Nested scopes take their start line from the presentable frame's lookup keyed by
            // scope durable id.
            var scopeStartLineIndex = topLevel ? StartLineIndex : PresentableFrame.ScopeStartLineIndexesByScopeDurableId[ selectedFrame.Scope.DurableId ];

            var frameControls = _scopeControlsById.TryGet( selectedFrame.Scope.DurableId );

            if ( frameControls == null )
            {
                createWarningMessageLabel( scopeStartLineIndex + 1 );

                frameControls = new RdiFrameControls( topLevel, scopeStartLineIndex, _lineHeight, this, selectedFrame );
                _scopeControlsById[ selectedFrame.Scope.DurableId ] = frameControls;

                Children.Add( frameControls );

                alignRenderableElementWithViewport( frameControls );
            }

            frameControls.SetSiblingStatus( totalFrameCountForScope, frameSiblings );
            frameControls.SetPosition( selectedFramePosition );
            frameControls.WarningMessage = selectedFrame.WarningMessage;

            createMarkersForDataPoints( selectedFrame );

            if ( selectedFrame.SubFrames.Count > 0 )
                placeVisualElementsForSubframes( selectedFrame );
        }

        /// <summary>
        /// A marker is created when a label exists, or when the value is Void, which never gets a
        /// label; in the Void case the marker uses the inactive colour.
        /// </summary>
        private void createMarkersForDataPoints( RdiScopeFrame selectedFrame )
        {
            foreach ( var dataValue in selectedFrame.DataValues )
            {
                if ( dataValue.DataPoint.Reference.Type == RdiDataReferenceType.MethodCallReturnValue )
                {
                    ensureForwardNavigationButtonExists( selectedFrame, dataValue );
                }
                else
                {
                    var label = ensureDataPointLabelExists( dataValue );

                    if ( label != null || dataValue.DataType == RdiDataReferenceDataType.Void )
                        ensureDataPointMarkerExists( selectedFrame, dataValue.DataPoint.DurableId, label );
                }
            }
        }

        private void createWarningMessageLabel( int lineIndex )
        {
            // WarningMessagePopup refers only to the most recently created label, although every
            // label created stays in Children.
            WarningMessagePopup = new RdiMessageLabel( lineIndex, 20, this );

            Children.Add( WarningMessagePopup );

            alignRenderableElementWithViewport( WarningMessagePopup );
        }

        /// <summary>
        /// Groups subframes by scope and shows, in each group, the highlighted frame if it belongs
        /// to that group, otherwise the first. For example, with subframes A1, B1, A2 and selected
        /// position 2, group A shows index 1 and group B shows index 0.
        /// </summary>
        private void placeVisualElementsForSubframes( RdiScopeFrame parentFrame )
        {
            var highlightedFrame = parentFrame.SubFrames[ (int) parentFrame.SelectedRelativeSubFramePosition ];

            var framesGroupedByScope = from f in parentFrame.SubFrames group f by f.Scope.DurableId into g select g;

            foreach ( var frameGroup in framesGroupedByScope )
            {
                var frames = frameGroup.ToList();
                var indexOfSelectedFrame = frames.IndexOf( highlightedFrame );
                if ( indexOfSelectedFrame < 0 )
                    indexOfSelectedFrame = 0;

                placeVisualElementsForFrameSet( frames[ indexOfSelectedFrame ], frames, indexOfSelectedFrame, frames.Count );
            }
        }

        private RdiDataPointLocation getDataPointLocation( RdiDataPointDurableId dataPointDurableId )
        {
            var location = PresentableFrame.MarkerLocationByDataPoint[ dataPointDurableId ];

            if ( location == null )
                return null;

            return location;
        }

        /// <summary>
        /// Void values have nothing to display. A new label starts hidden and is centred on the
        /// character after ColumnIndexMiddle, clamped at 0; for example, a column at 100 with width
        /// 60 gives left 70, and with width 260 gives 0. An existing label only receives the new
        /// value.
        /// </summary>
        private RdiDataPointLabel ensureDataPointLabelExists( RdiDataPointValue dataValue )
        {
            if ( dataValue.DataType == RdiDataReferenceDataType.Void )
                return null;

            var label = _dataPointLabelsById.TryGet( dataValue.DataPoint.DurableId );
            if ( label == null )
            {
                // A null location means the data point has no place in the text, so no label is
                // made.
                var location = getDataPointLocation( dataValue.DataPoint.DurableId );
                if ( location == null )
                    return null;

                label = new RdiDataPointLabel( dataValue.Name, location, this );
                label.FontSize = _codeFontSize - 1;

                _dataPointLabelsById[ dataValue.DataPoint.DurableId ] = label;

                label.SetValue( dataValue );
                label.Visibility = Visibility.Hidden;

                var columnLeft = (int) getXPositionOfTextCharacter( location.LineIndex, location.ColumnIndexMiddle + 1 );

                label.Measure( new Size( double.MaxValue, double.MaxValue ) );
                label.Left = Math.Max( 0, columnLeft - (int) ( label.DesiredSize.Width/2 ) );

                Children.Add( label );

                alignRenderableElementWithViewport( label );
            }
            else
            {
                label.SetValue( dataValue );
            }

            return label;
        }

        /// <summary>
        /// A marker is created once, and its constructor receives any active filter for its data
        /// point. The label link and colour are reset on every call: active colour when a label is
        /// present, inactive when it is null.
        /// </summary>
        private void ensureDataPointMarkerExists( RdiScopeFrame frame, RdiDataPointDurableId dataPointId, RdiDataPointLabel dataPointLabel )
        {
            var marker = _dataPointMarkersById.TryGet( dataPointId );
            if ( marker == null )
            {
                var location = getDataPointLocation( dataPointId );
                if ( location == null )
                    return;

                var overlayOffset = getXPositionOfTextCharacter( location.LineIndex, location.ColumnIndexMiddle );

                marker = new RdiDataPointMarker( location, overlayOffset, PresentableFrame.TestsUnderAggregation, dataPointId, PresentableFrame.PrimaryComponentUniqueName, DocumentFilePath, ActiveFilters.FirstOrDefault( f => f.DataPoint == dataPointId ) );
                _dataPointMarkersById[ dataPointId ] = marker;

                Children.Add( marker );

                marker.Visibility = Visibility.Visible;

                alignRenderableElementWithViewport( marker );
            }
            else
            {
                marker.Visibility = Visibility.Visible;
            }

            marker.Label = dataPointLabel;
            marker.SetColor( ensureColorIsVisible( dataPointLabel == null ? PresentableFrame.InactiveMarkerColor : PresentableFrame.ActiveMarkerColor ) );
        }

        /// <summary>
        /// Skipped when there is neither a call target nor an error message. The button spans from
        /// after ColumnIndexMiddle to after ColumnIndexEnd, at least one character wide; for
        /// example, xStart 100 and xEnd 104 with width 9.2 become 100 to 109.2. It is half a line
        /// tall.
        /// </summary>
        private void ensureForwardNavigationButtonExists( RdiScopeFrame frame, RdiDataPointValue dataValue )
        {
            var callTarget = frame.GetMethodCallTarget( dataValue.DataPoint.DurableId );
            if ( callTarget == RdiScopeFrameIdentifier.Empty && dataValue.ErrorMessage == null )
                return;

            var label = _navigationButtonsById.TryGet( dataValue.DataPoint.DurableId );
            if ( label == null )
            {
                var location = PresentableFrame.MarkerLocationByDataPoint[ dataValue.DataPoint.DurableId ];
                if ( location == null )
                    return;

                var xStart = getXPositionOfTextCharacter( location.LineIndex, location.ColumnIndexMiddle + 1 );
                var xEnd = getXPositionOfTextCharacter( location.LineIndex, location.ColumnIndexEnd + 1 );
                
                if ( xEnd - xStart < _charWidth )
                    xEnd = xStart + _charWidth;

                label = new RdiForwardNavigationButton( NavigateToScopeFrame, location.LineIndex, xStart, xEnd - xStart, _lineHeight/2, ensureColorIsVisible( PresentableFrame.ActiveMarkerColor ), dataValue.ErrorMessage );

                _navigationButtonsById[ dataValue.DataPoint.DurableId ] = label;

                Children.Add( label );

                alignRenderableElementWithViewport( label );
            }
            else
            {
                label.Visibility = Visibility.Visible;
            }

            // An existing button keeps its earlier target when the new call target is empty.
            if ( callTarget != RdiScopeFrameIdentifier.Empty )
                label.SetCallTargetFrame( callTarget );
        }

        /// <summary>
        /// Only when the setting is on and the colour would not show against the inverse of the
        /// foreground colour is the colour inverted; otherwise it is returned unchanged.
        /// </summary>
        private LightweightColor ensureColorIsVisible( LightweightColor color )
        {
            if ( _autoAdjustMarkerColors && color.IsInvisibleOver( _foregroundColor.Invert() ) )
                color = color.Invert();

            return color;
        }
    }
}
