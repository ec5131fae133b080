/*
 * Draws one line's coverage marker as an Image and handles mouse interaction with it.
 * `ApplyMarkerDetails` stores size, position, background and the CoverageMarker data, then
 * redraws; drawing picks a style and asks the drawing factory for the image. Moving over the top
 * or bottom third of a scope-boundary marker highlights it together with its matching brace, which
 * the finder supplies, and requests scope tooltip info through EventRouter. Elsewhere a coverage
 * or message tooltip is shown. Clicks on a bracket request a scope frame; other left clicks run
 * the default contextual command, and a right-button release opens the context menu.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Common;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.VSAddIn.UI.CoveragePopupWindow;
using nCrunch.VSAddIn.WpfUI.CoverageMarkers;

namespace nCrunch.VSAddIn.WpfUI
{
    public class WpfCoverageMarker : 
        Image
    {
        /// <summary>
        /// Set on every mouse move and cleared on leave or mouse up.
        /// </summary>
        protected bool _entered;
        protected readonly int _lineIndex;
        private readonly IMarkerDrawingFactory _drawingFactory;
        public double MarkerWidth { get; private set; }
        protected double MarkerHeight { get; set; }
        public double MarkerTop { get; private set; }
        public CoverageMarker Marker { get; private set; }
        private LightweightColor _backgroundColor;
        private FilePath _documentFilePath;
        /// <summary>
        /// Stops further tooltip-info requests until `ScopeToolTipInfoProvided` answers.
        /// </summary>
        private bool _rdiScopeToolTipInfoRequestInProgress;
        private IUIScaling _uiScaling;
        private readonly IWpfCoverageMarkerSettings _wpfCoverageMarkerSettings;
        private readonly IWpfCoverageMarkerFinder _wpfMarkerFinder;
        private ToolTipWindow _toolTipWindow;
        /// <summary>
        /// The matching brace last looked up, kept so that leaving the marker or moving off the
        /// bracket can un-highlight it too.
        /// </summary>
        private WpfCoverageMarker _otherBrace;
        private MarkerDrawing _markerDrawing;
        /// <summary>
        /// Goes into the drawing specification: 0.8 here, overridable by subclasses.
        /// </summary>
        protected double _boundaryHeightScale;
        private readonly ImageSourceBitmapConverter _imageSourceBitmapConverter;
        /// <summary>
        /// While the menu is open, mouse moves show no tooltips; the menu's close callback clears
        /// it.
        /// </summary>
        private bool _contextMenuIsOpen;

        public WpfCoverageMarker(int lineIndex, IWpfCoverageMarkerSettings wpfCoverageMarkerSettings, IMarkerDrawingFactory markerDrawingFactory, IWpfCoverageMarkerFinder wpfMarkerFinder)
        {
            _wpfMarkerFinder = wpfMarkerFinder;
            _drawingFactory = markerDrawingFactory;
            _lineIndex = lineIndex;
            _wpfCoverageMarkerSettings = wpfCoverageMarkerSettings;
            _boundaryHeightScale = 0.8;
            _imageSourceBitmapConverter = new ImageSourceBitmapConverter();
        }

        public virtual bool GetVisibility()
        {
            return IsVisible;
        }

        public void HideMarker()
        {
            Visibility = Visibility.Hidden;
        }

        public void ApplyMarkerDetails(CoverageMarker marker, System.Windows.Media.Color backgroundColor, double top, double width, double height, FilePath documentFilePath)
        {
            MarkerWidth = width;
            MarkerHeight = height;
            MarkerTop = top;
            // Stored as a LightweightColor so that tinting and visibility checks can compare
            // against it.
            _backgroundColor = new LightweightColor(backgroundColor.A, backgroundColor.R, backgroundColor.G, backgroundColor.B);
            _documentFilePath = documentFilePath;
            Marker = marker;
            Redraw(false, false);
        }

        public virtual void Redraw(bool scopeStartHighlighted, bool scopeEndHighlighted)
        {
            drawMarker(MarkerWidth, MarkerHeight, scopeStartHighlighted, scopeEndHighlighted);
        }

        public RdiScopeDurableId StartingScope => Marker.Fields.StartingScope;

        public RdiScopeDurableId EndingScope => Marker.Fields.EndingScope;

        /// <summary>
        /// A marker is a scope start or end exactly when the matching scope id in its fields is not
        /// null.
        /// </summary>
        public bool IsScopeStart => !Marker.Fields.StartingScope.IsNull;

        public bool IsScopeEnd => !Marker.Fields.EndingScope.IsNull;

        public virtual IUIScaling UiScaling
        {
            get
            {
                if (_uiScaling == null)
                    _uiScaling = ServiceLocator.Get<IUIScaling>();
                return _uiScaling;
            }
            set { _uiScaling = value; }
        }

        private bool ToolTipIsOpen => _toolTipWindow != null;

        private void drawMarker(double width, double height, bool scopeStartHighlighted, bool scopeEndHighlighted)
        {
            // Every draw makes the marker visible, so any redraw undoes `HideMarker`.
            Visibility = Visibility.Visible;
            var color = ensureColorIsVisible(Marker.Color);
            var secondaryColor = ensureColorIsVisible(Marker.SecondaryColor);
            // A highlighted bracket is tinted 50 toward the inverted background instead of the
            // background, which makes it stand out.
            var tintedColor = color.Tint(scopeStartHighlighted ? _backgroundColor.Invert() : _backgroundColor, 50);
            var tintedSegregateColor = ensureColorIsVisible(Marker.Fields.ScopeCloseBraceColor).Tint(scopeEndHighlighted ? _backgroundColor.Invert() : _backgroundColor, 50);
            CoverageMarkerStyle markerStyle;
            // Style precedence: entering tests first (flagged as ignored if any of them is
            // ignored), then covering exceptions, then the configured style.
            if (Marker.EnteringTests.Any()) 
                markerStyle = Marker.EnteringTests.Any(e => e.IsIgnored) ? CoverageMarkerStyle.FlaggedAsIgnored : CoverageMarkerStyle.Outdent;
            else if (Marker.CoveringExceptions.Any())
                markerStyle = CoverageMarkerStyle.Exception;
            else
                markerStyle = _wpfCoverageMarkerSettings.MarkerStyle;

            _markerDrawing = _drawingFactory.GetDrawingBySpecification(new MarkerDrawingSpecification(markerStyle, IsScopeStart, IsScopeEnd, height, width, color, secondaryColor, tintedColor, tintedSegregateColor, _boundaryHeightScale));

            Source = _markerDrawing.Image;

            Canvas.SetLeft(this, 1);
            Canvas.SetTop(this, MarkerTop);
        }

        public byte[] GetBitmap()
        {
            return _imageSourceBitmapConverter.DrawingImageToByteArray(_markerDrawing.Image);
        }

        public double MarkerDrawingWidth => _markerDrawing.Image.Width;
        public double MarkerDrawingHeight => _markerDrawing.Image.Height;

        private LightweightColor ensureColorIsVisible(LightweightColor color)
        {
            // Inverts a colour that would be invisible over the background, but only when
            // automatic adjustment is enabled.
            if (_wpfCoverageMarkerSettings.AutoAdjustMarkerColors && color.IsInvisibleOver(_backgroundColor))
                color = color.Invert();

            return color;
        }

        private void requestRdiScopeFrameForScope(RdiScopeDurableId scopeId, bool isAggregation)
        {
            var currentMouseLocation = System.Windows.Forms.Cursor.Position;
            // The frame request carries the screen cursor position moved up by 30.
            currentMouseLocation.Y -= 30;

            EventRouter.Publish(new RdiScopeFrameRequestedUsingScopeEvent(
                isAggregation,
                _documentFilePath,
                scopeId,
                currentMouseLocation,
                Guid.NewGuid()));
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            
            ErrorHandler.DoWithErrorHandling(() => HandleMouseDown(new WpfMouseButtonEventAbstraction(e)));
            // Marking the event handled stops WPF routing it on to parent elements.
            e.Handled = true;
        }

        public void HandleMouseDown(IMouseButtonEventAbstraction e)
        {
            // Bracket regions win over the default command. `aggregate` is true whenever the right
            // button is down, and a right press outside a bracket does nothing here because the
            // menu opens on release.
            if (e.ChangedButton == MouseButtonAbstraction.Left || e.ChangedButton == MouseButtonAbstraction.Right)
            {
                var aggregate = e.RightButton == MouseButtonStateAbstraction.Pressed;
                var mouseY = e.GetPosition(this).Y;
                if (MouseCoversScopeStartBracket(mouseY))
                {
                    requestRdiScopeFrameForScope(StartingScope, aggregate);
                    return;
                }
                if (MouseCoversScopeEndBracket(mouseY))
                {
                    requestRdiScopeFrameForScope(EndingScope, aggregate);
                    return;
                }
                if (!aggregate)
                {
                    var context = Marker.CreateCommandContext(System.Windows.Forms.Cursor.Position, _lineIndex + 1, _documentFilePath)
                        .WithObject(e.GetParentHandle(this));
                    ServiceLocator.Get<IContextualCommandController>().ExecuteDefaultCommand(context);
                }
            }
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            HandleMouseUp(new WpfMouseButtonEventAbstraction(e));
            e.Handled = true;
        }

        public void HandleMouseUp(IMouseButtonEventAbstraction mouseEvent)
        {
            // Mouse up first runs the leave logic: it resets the cursor, closes the tooltip and
            // clears highlights.
            HandleMouseLeave(mouseEvent);

            ErrorHandler.DoWithErrorHandling(() =>
            {
                if (mouseEvent.ChangedButton == MouseButtonAbstraction.Right)
                {
                    var mouseY = mouseEvent.GetPosition(this).Y;
                    // A right release over a bracket opens no menu, since the press already
                    // requested a scope frame.
                    if (MouseCoversScopeStartBracket(mouseY) || MouseCoversScopeEndBracket(mouseY))
                        return;

                    var parentHandle = mouseEvent.GetParentHandle(this);
                    _contextMenuIsOpen = true;
                    ContextMenuHelper.OpenContextMenu(
                        Marker.CreateCommandContext(System.Windows.Forms.Cursor.Position, _lineIndex + 1, _documentFilePath).WithObject(parentHandle),
                        UiScaling.GetScalingFactor(parentHandle),
                        () => _contextMenuIsOpen = false);
                }
            });
        }

        public void ScopeToolTipInfoProvided(RdiScopeToolTipInfoProvidedEvent e)
        {
            _rdiScopeToolTipInfoRequestInProgress = false;
            // The answer is dropped if the mouse has left, the info is missing, or no tests apply.
            if (!isTheMouseCurrentlyOverTheMarker() || e.ToolTipInfo == null || e.ToolTipInfo.ApplicableTestCount == 0)
                return;

            openToolTipWindow(MarkerToolTipType.ScopeDetail, e.ToolTipInfo);
        }

        protected virtual bool isTheMouseCurrentlyOverTheMarker()
        {
            return IsMouseOver;
        }

        /// <summary>
        /// Keeps an open scope tooltip for the same scope. Otherwise it closes the current tooltip
        /// and publishes one info request, whose answer arrives in `ScopeToolTipInfoProvided`.
        /// </summary>
        private void ensureScopeToolTipIsVisible(RdiScopeDurableId scopeId)
        {
            if (ToolTipIsOpen)
            {
                var scopeToolTip = _toolTipWindow as ScopeToolTipWindow;

                if (scopeToolTip != null && scopeToolTip.ScopeId == scopeId)
                    return;

                closeToolTip();
            }

            if (!_rdiScopeToolTipInfoRequestInProgress)
            {
                _rdiScopeToolTipInfoRequestInProgress = true;
                EventRouter.Publish(new RdiScopeToolTipInfoRequestedEvent(_documentFilePath, _lineIndex, scopeId));
            }
        }

        private bool MouseCoversScopeStartBracket(double mouseY)
        {
            // Top third of the height: with a height of 18, mouseY below 6 counts as the start
            // bracket.
            return IsScopeStart && mouseY < getHeight() / 3;
        }

        protected virtual double getHeight()
        {
            return ActualHeight;
        }

        private bool MouseCoversScopeEndBracket(double mouseY)
        {
            // Bottom third: with a height of 18, mouseY above 12.06 counts as the end bracket.
            return IsScopeEnd && mouseY > getHeight() * 0.67;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            var eventHandler = new WpfMouseButtonEventAbstraction(e);
            HandleMouseMove(eventHandler);
        }

        public void HandleMouseMove(IMouseButtonEventAbstraction eventHandler)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // `_entered` is set before the popup or menu check, so a subclass treats the mouse
                // as over the marker even while those are open.
                _entered = true;
                if (CoveragePopup.PopupWindowIsOpen || _contextMenuIsOpen)
                    return;

                eventHandler.SetMouseCursorToHand();

                var mousePosition = eventHandler.GetCurrentThreadMousePosition(this);
                if (MouseCoversScopeStartBracket(mousePosition.Y))
                {
                    _otherBrace = _wpfMarkerFinder.FindMatchingScopeEndMarker(StartingScope);
                    // When the matching brace is this same marker, both halves are highlighted on
                    // it.
                    if (ReferenceEquals(_otherBrace, this))
                        Redraw(true, true);
                    else
                    {
                        Redraw(true, false);
                        _otherBrace?.Redraw(false, true);
                    }

                    ensureScopeToolTipIsVisible(StartingScope);
                    return;
                }

                if (MouseCoversScopeEndBracket(mousePosition.Y))
                {
                    _otherBrace = _wpfMarkerFinder.FindMatchingScopeStartMarker(EndingScope);
                    if (ReferenceEquals(_otherBrace, this))
                        Redraw(true, true);
                    else
                    {
                        Redraw(false, true);
                        _otherBrace?.Redraw(true, false);
                    }

                    ensureScopeToolTipIsVisible(EndingScope);
                    return;
                }

                // Outside the brackets, highlights are cleared and a scope tooltip gives way to
                // the line's coverage or message tooltip.
                Redraw(false, false);
                _otherBrace?.Redraw(false, false);

                if (ToolTipIsOpen && _toolTipWindow is ScopeToolTipWindow)
                    closeToolTip();

                if (!ToolTipIsOpen)
                {
                    var toolTipSpecification = new MarkerToolTipSpecification(Marker);
                    openToolTipWindow(toolTipSpecification.ToolTipType, toolTipSpecification);
                }
            });
        }

        public void closeToolTip()
        {
            _toolTipWindow?.CloseToolTip();
            _toolTipWindow = null;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            HandleMouseLeave(new WpfMouseButtonEventAbstraction(e));
        }

        public void HandleMouseLeave(IMouseButtonEventAbstraction mouseButtonEvent)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                _entered = false;
                mouseButtonEvent.ResetMouseCursor();
                closeToolTip();
                Redraw(false, false);
                _otherBrace?.Redraw(false, false);
            });
        }

        public void openToolTipWindow(MarkerToolTipType toolTipType, object toolTipParameter)
        {
            // The parameter is cast by tooltip type: scope detail expects RdiScopeToolTipInfo, and
            // the other types expect MarkerToolTipSpecification.
            closeToolTip();
            switch (toolTipType)
            {
                case MarkerToolTipType.Coverage:
                    _toolTipWindow = new CoverageToolTipWindow();
                    _toolTipWindow.ApplyLineDetails((MarkerToolTipSpecification) toolTipParameter);
                    break;

                case MarkerToolTipType.Message:
                    _toolTipWindow = new MessageToolTipWindow();
                    _toolTipWindow.ApplyLineDetails((MarkerToolTipSpecification)toolTipParameter);
                    break;

                case MarkerToolTipType.ScopeDetail:
                    _toolTipWindow = new ScopeToolTipWindow();
                    ((ScopeToolTipWindow)_toolTipWindow).ApplyScopeDetails((RdiScopeToolTipInfo)toolTipParameter);
                    break;
            }
            _toolTipWindow.BindToColors();
            _toolTipWindow.ShowToolTip(this);
        }

        public void OnUpdated()
        {
            // Scope tooltips are left as they are. A line tooltip is refreshed in place if its
            // type is unchanged; otherwise it is replaced by one of the new type.
            if (_toolTipWindow == null || _toolTipWindow.ToolTipType == MarkerToolTipType.ScopeDetail)
                return;

            var toolTipSpecification = new MarkerToolTipSpecification(Marker);
            if (_toolTipWindow.ToolTipType == toolTipSpecification.ToolTipType)
                _toolTipWindow.ApplyLineDetails(toolTipSpecification);
            else
            {
                _toolTipWindow.CloseToolTip();
                openToolTipWindow(toolTipSpecification.ToolTipType, toolTipSpecification);
            }
        }
    }
}
