/*
 * Adapts an IRdiIdeSpecificEditor into the coordinate, color and interaction services that the
 * runtime data inspection overlay draws with. The constructor derives the highlight,
 * inactive-marker and mouse-over colors from the editor's foreground and background and from
 * client settings. SetMarkerColors fills in the active-marker and async-transition colors
 * afterwards. The position methods first turn a document line index into a viewport line index
 * through the editor, then into an x position or an offset relative to the overlay canvas;
 * elements whose lines fall outside the viewport are hidden. Retained overlay state is shared
 * through a static cache keyed by frame identifier, and most remaining members forward straight to
 * the editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using nCrunch.Client;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Settings;
using nCrunch.TestRuntime.DotNetCore;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiRenderingSystem
    {
        /// <summary>
        /// Static, so it is shared by every rendering system: two instances arranged for the same
        /// frame identifier get the same RdiOverlayRetainedState object from ArrangeRetainedState.
        /// </summary>
        public static LightweightCache<RdiScopeFrameIdentifier, RdiOverlayRetainedState> RetainedStateByFrameId =
            new LightweightCache<RdiScopeFrameIdentifier, RdiOverlayRetainedState>(100);

        private readonly IRdiIdeSpecificEditor _editorWindow;
        private readonly RdiOverlay _overlay;
        private readonly bool _autoAdjustMarkerColors;
        /// <summary>
        /// Looked up by GetDataViewerForDataType using the handler id carried in a custom data
        /// payload.
        /// </summary>
        private Dictionary<ulong, IRdiDataViewer> _dataViewersByDataTypeHandlerId;

        public RdiRenderingSystem(IRdiIdeSpecificEditor editorWindow, UpdatedEditorContent windowContent, RdiOverlay overlay, LightweightColor foregroundColor, LightweightColor backgroundColor, 
            Dictionary<ulong, IRdiDataViewer> dataViewersByDataTypeHandlerId)
        {
            _editorWindow = editorWindow;
            WindowContent = windowContent;
            _overlay = overlay;
            ForegroundColor = foregroundColor;
            BackgroundColor = backgroundColor;
            // True when the foreground color is not dark.
            UseDarkColor = !foregroundColor.IsDark;
            // This must be read before the ensureColorIsVisible calls below, because those calls
            // test this field; read later, the colors would never be adjusted.
            _autoAdjustMarkerColors = ServiceLocator.Get<ClientSettings>().AutoAdjustMarkerColors.Get();
            HighlightColor = ensureColorIsVisible(ServiceLocator.Get<ClientSettings>().RdiHighlightColor.Get());
            InactiveMarkerColor = ensureColorIsVisible(ServiceLocator.Get<ClientSettings>().MarkerColorNoCoverage.Get());
            _dataViewersByDataTypeHandlerId = dataViewersByDataTypeHandlerId;
            MouseOverColor = LightweightColor.Colors.DarkCyan.MakeVisibleOver(BackgroundColor);
        }

        public bool UseDarkColor { get; }
        public LightweightColor MouseOverColor { get; }

        public LightweightColor ForegroundColor { get; }

        public LightweightColor BackgroundColor { get; }

        public LightweightColor HighlightColor { get; }

        /// <summary>
        /// Unset until SetMarkerColors is called, as is ActiveMarkerColor.
        /// </summary>
        public LightweightColor AsyncTransitionColor { get; private set; }

        public LightweightColor ActiveMarkerColor { get; private set; }

        public LightweightColor InactiveMarkerColor { get; private set; }

        public RdiOverlay Overlay => _overlay;

        public double CodeFontSize => _editorWindow.CodeFontSize;

        public RdiOverlayRetainedState RetainedState { get; set; }

        /// <summary>
        /// Assigns state at most once per instance: if RetainedState is already set, the frame id
        /// is ignored. Otherwise the cached state for the frame is reused, or a new one is created
        /// and stored under that id.
        /// </summary>
        public void ArrangeRetainedState(RdiScopeFrameIdentifier frameId)
        {
            if (RetainedState != null)
                return;

            var retainedState = RetainedStateByFrameId.TryGetCachedValue(frameId);
            if (retainedState != null)
            {
                RetainedState = retainedState;
                return;
            }

            RetainedState = new RdiOverlayRetainedState();
            RetainedStateByFrameId.StoreCachedValue(frameId, RetainedState);
        }

        /// <summary>
        /// Both colors pass through ensureColorIsVisible, so with auto-adjust enabled they may come
        /// back inverted.
        /// </summary>
        public void SetMarkerColors(LightweightColor activeMarkerColor)
        {
            ActiveMarkerColor = ensureColorIsVisible(activeMarkerColor);
            AsyncTransitionColor = ensureColorIsVisible(LightweightColor.Colors.Orange);
        }

        /// <summary>
        /// A null value copies nothing. A custom payload is rendered by its registered data viewer
        /// and placed on the clipboard as an image; any other value is copied as its ToString text.
        /// </summary>
        public void TryCopyDataValueToClipboard(RdiDataPointValue value)
        {
            if (value.Value == null)
                return;

            if (value.Value is RdiCustomDataTypePayload customData)
            {
                // Throws if no viewer is registered for the handler id, or if the viewer pane has
                // zero render size (CaptureAsImage). The cast to BitmapSource holds because
                // CaptureAsImage returns a RenderTargetBitmap.
                var image = GetDataViewerForDataType(customData.RdiDataTypeHandlerId).CreateViewingPane(customData.CustomData, ForegroundColor, BackgroundColor).CaptureAsImage();
                Clipboard.SetImage((BitmapSource)image);
                (image.GetType().GetField("_renderTargetBitmap")?.GetValue(image) as IDisposable)?.Dispose();
            }
            else
            {
                Clipboard.SetText(value.Value.ToString());
            }
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for an unregistered handler id.
        /// </summary>
        public IRdiDataViewer GetDataViewerForDataType(ulong dataTypeHandlerId)
        {
            return _dataViewersByDataTypeHandlerId[dataTypeHandlerId];
        }

        /// <summary>
        /// With auto-adjust off, the color is returned unchanged. With it on, the color is inverted
        /// when it would be invisible over the inverse of the foreground color; the test uses the
        /// inverted foreground, not BackgroundColor.
        /// </summary>
        private LightweightColor ensureColorIsVisible(LightweightColor color)
        {
            if (_autoAdjustMarkerColors)
            {
                if (color.IsInvisibleOver(ForegroundColor.Invert()))
                    color = color.Invert();
            }
          
            return color;
        }

        /// <summary>
        /// Returns -1 for lines outside the viewport. When the editor reports NaN for a visible
        /// line, the x position is computed from the raw line text with the editor's char width and
        /// tab size. NaN is returned unchanged when the line index is outside the split content.
        /// </summary>
        public double GetXPositionOfTextCharacter(int lineIndex, int columnIndex)
        {
            var viewportLineIndex = _editorWindow.ConvertDocumentLineIndexToViewportLineIndex(lineIndex);
            if (viewportLineIndex < 0 || viewportLineIndex >= _editorWindow.ViewportLineCount)
                return -1;

            var position = _editorWindow.GetXPositionOfTextCharacter(viewportLineIndex, columnIndex);
            if (double.IsNaN(position) && lineIndex < WindowContent.SplitNewContent.Length && lineIndex >= 0)
                return RdiColumnLocator.LocateColumnXPosition(WindowContent.SplitNewContent[lineIndex], columnIndex, _editorWindow.CharWidth, _editorWindow.TabSize);

            return position;
        }

        public UpdatedEditorContent WindowContent { get; set; }

        /// <summary>
        /// Returns the x of the first non-whitespace character, shifted left by one line height, or
        /// -1 when none can be found. isEstimate stays true unless the line is inside the viewport.
        /// </summary>
        public double GetBestControlFlowMarkerXPosition(int lineIndex, out bool isEstimate)
        {
            isEstimate = true;

            if (lineIndex < 0 || lineIndex >= WindowContent.SplitNewContent.Length)
                return -1;

            var viewportLineIndex = _editorWindow.ConvertDocumentLineIndexToViewportLineIndex(lineIndex);
            // For an off-screen line, the indent is estimated from leading whitespace: a space
            // adds one char width and a tab adds a full TabSize of widths, whatever its column.
            // Example: "\t  x" with CharWidth 8, TabSize 4 and LineHeight 16 gives 32 + 8 + 8 =
            // 48, minus 16 = 32.
            if (viewportLineIndex < 0 || viewportLineIndex >= _editorWindow.ViewportLineCount)
            {
                var leftMostSpace = 0d;
                var lineText = WindowContent.SplitNewContent[lineIndex];
                for (var i = 0; i < lineText.Length; i++)
                {
                    if (lineText[i] == ' ')
                        leftMostSpace += _editorWindow.CharWidth;
                    else if (lineText[i] == '\t')
                        leftMostSpace += _editorWindow.CharWidth * _editorWindow.TabSize;
                    else
                        break;
                }

                // Only lines that start with whitespace get an estimate; a line starting at column
                // zero, or an empty line, returns -1.
                if (leftMostSpace > 0)
                {
                    leftMostSpace -= _editorWindow.LineHeight;
                    return leftMostSpace;
                }

                return -1;
            }

            // A visible line is measured by the editor itself, so the result is exact; an empty or
            // all-whitespace line falls through to -1.
            isEstimate = false;
            var lineText2 = _editorWindow.GetLineText(viewportLineIndex);
            for (var i = 0; i < lineText2.Length; i++)
            {
                if (lineText2[i] != ' ' && lineText2[i] != '\t')
                    return _editorWindow.GetXPositionOfTextCharacter(viewportLineIndex, i) - _editorWindow.LineHeight;
            }

            return -1;
        }

        public double LineHeight => _editorWindow.LineHeight;

        public double ViewportLeft => _editorWindow.ViewportLeft;

        public double VisibleViewportHeight => _editorWindow.VisibleViewportHeight;
        
        public double ScaleFactor => _editorWindow.ScaleFactor;

        /// <summary>
        /// Gives a y offset relative to the overlay canvas: the line's top, minus ViewportTop,
        /// minus the overlay's own Canvas.Top. Example: line top 500, ViewportTop 300, overlay top
        /// 20 gives 180. The result is NaN when the line has no viewport index or an invalid top,
        /// or when the overlay has no Canvas.Top set (GetTop returns NaN).
        /// </summary>
        public double ConvertLineIndexToCanvasVerticalOffset(int lineIndex)
        {
            var viewportLineIndex = _editorWindow.ConvertDocumentLineIndexToViewportLineIndex(lineIndex);
            if (viewportLineIndex < 0)
                return double.NaN;

            var viewportTopForTextLine = _editorWindow.GetLineTopY(viewportLineIndex);
            if (!_editorWindow.IsValidViewportPosition(viewportTopForTextLine))
                return double.NaN;

            var overlayTop = Canvas.GetTop(_overlay);
            return viewportTopForTextLine - _editorWindow.ViewportTop - overlayTop;
        }

        /// <summary>
        /// Like ConvertLineIndexToCanvasVerticalOffset, but measured from VisibleViewportTop with
        /// no overlay adjustment. Here only a negative line top counts as invalid.
        /// </summary>
        public double ConvertLineIndexToVisibleViewportTop(int lineIndex)
        {
            var viewportLineIndex = _editorWindow.ConvertDocumentLineIndexToViewportLineIndex(lineIndex);
            if (viewportLineIndex < 0)
                return double.NaN;

            var viewportTopForTextLine = _editorWindow.GetLineTopY(viewportLineIndex);
            if (viewportTopForTextLine < 0)
                return double.NaN;

            return viewportTopForTextLine - _editorWindow.VisibleViewportTop;
        }

        /// <summary>
        /// The same viewport-range test used by GetXPositionOfTextCharacter.
        /// </summary>
        public bool LineIndexIsVisible(int lineIndex)
        {
            var viewportLineIndex = _editorWindow.ConvertDocumentLineIndexToViewportLineIndex(lineIndex);
            return viewportLineIndex >= 0 && viewportLineIndex < _editorWindow.ViewportLineCount;
        }

        /// <summary>
        /// The cast throws if the element is not a UIElement. The element is hidden when its line
        /// is off-screen, when it lies left of the horizontal scroll position, or when its vertical
        /// offset is not finite. Otherwise it is placed and its visibility follows
        /// VisibleByDefault.
        /// </summary>
        public void AlignRenderableElementWithViewport(IRdiRenderableElement renderableElement)
        {
            var uiElement = (UIElement)renderableElement;

            if (!LineIndexIsVisible(renderableElement.LineIndex))
            {
                uiElement.Visibility = Visibility.Hidden;
                return;
            }

            // Converts the element's document x into canvas x. Example: Left 120 with ViewportLeft
            // 40 gives 80; a result below zero means the element has scrolled off the left edge.
            var left = renderableElement.Left - _editorWindow.ViewportLeft;
            if (left < 0)
            {
                uiElement.Visibility = Visibility.Hidden;
                return;
            }

            var top = ConvertLineIndexToCanvasVerticalOffset(renderableElement.LineIndex) + renderableElement.VerticalOffset;

            // NaN from the offset conversion means the line has no valid position.
            if (double.IsNaN(top) || double.IsInfinity(top))
            {
                uiElement.Visibility = Visibility.Hidden;
                return;
            }

            Canvas.SetTop(uiElement, top);
            Canvas.SetLeft(uiElement, left);
            // Applies the element's own ZIndex so that overlapping overlay elements stack in the
            // order it declares.
            Panel.SetZIndex(uiElement, renderableElement.ZIndex);
            if (renderableElement.VisibleByDefault)
                uiElement.Visibility = Visibility.Visible;
            else
                uiElement.Visibility = Visibility.Hidden;
        }

        public Point GetLocationOnScreen(UIElement uiElement)
        {
            return _editorWindow.GetLocationOnScreen(uiElement);
        }

        public IntPtr GetParentWindowHandle(UIElement uiElement)
        {
            return _editorWindow.GetParentWindowHandle(uiElement);
        }

        public Point GetMousePosition(UIElement owner)
        {
            return _editorWindow.GetMousePosition(owner);
        }

        public bool IsMouseNotOver<T>()
        {
            return _editorWindow.IsMouseNotOver<T>();
        }

        public bool IsLeftMousButtonPressed(MouseEventArgs mouseEventArgs)
        {
            return _editorWindow.IsLeftMouseButtonPressed(mouseEventArgs);
        }

        /// <summary>
        /// Works out the popup's screen anchor and the space left to the right and below it. It
        /// gathers the data point's marker location, existing filter and type from the overlay's
        /// presentable frame, then publishes a request event instead of opening the popup directly.
        /// </summary>
        public void OpenDataValueSearchPopup(UIElement owner, RdiDataPoint dataPoint)
        {
            var locationOnScreen = new Point(0d, 0d);
            var parentWindowHandle = IntPtr.Zero;
			var viewportLocation = _editorWindow.GetViewportLocation(owner);
            locationOnScreen = GetLocationOnScreen(owner);
            parentWindowHandle = GetParentWindowHandle(owner);
            // This first test compares the space below the owner's viewport location against
            // 100.
            var remainingBottomSpace = _editorWindow.VisibleViewportHeight - viewportLocation.Y;
            if (remainingBottomSpace < 100)
            {
                // With less than 100 left below, the screen anchor is raised by 100. The viewport
                // location and bottom space are then read again before being passed on.
                locationOnScreen.Y -= 100;
                viewportLocation = _editorWindow.GetViewportLocation(owner);
                remainingBottomSpace = _editorWindow.VisibleViewportHeight - viewportLocation.Y;
            }

            var remainingRightSpace = _editorWindow.ViewportWidth - viewportLocation.X;

            var dataPointId = dataPoint.DurableId;
            // The indexer throws if the data point has no marker location in the frame;
            // existingFilter is null when no filter targets this data point.
            var markerLocation = Overlay.PresentableFrame.MarkerLocationByDataPoint[dataPointId];
            var existingFilter = Overlay.PresentableFrame.DataPointFilters.FirstOrDefault(d => d.DataPoint == dataPointId);
            var frame = Overlay.PresentableFrame;

            var includeObjectHashEquals = false;
            // The object-hash-equals option is offered only for data points recorded as
            // references; a data point with no recorded type leaves it false.
            if (Overlay.PresentableFrame.DataTypesByDataPoint.ContainsKey(dataPointId))
                includeObjectHashEquals = Overlay.PresentableFrame.DataTypesByDataPoint[dataPointId] == RdiDataReferenceDataType.Reference;

            EventRouter.Publish(new RdiDataPointSearchPopupRequestedEvent(locationOnScreen.ToWinformsPoint(parentWindowHandle), parentWindowHandle, new RdiDataPointSearchPopupInfo(
                frame.TestsUnderAggregation, dataPointId, new RdiDataPointFilterContext(markerLocation.CompiledLineIndex, Overlay.DocumentFilePath), existingFilter, Overlay.PresentableFrame.DataPointFilters, Overlay.PresentableFrame.RequestId, includeObjectHashEquals, remainingRightSpace, remainingBottomSpace)));
        }

        public void BeginUpdate()
        {
            _editorWindow.BeginUpdate();
        }

        public void EndUpdate()
        {
            _editorWindow.EndUpdate();
        }

        public bool IsMouseOver(UIElement uiElement)
        {
            return _editorWindow.IsMouseOver(uiElement);
        }

        public double GetTopForControl(double desiredTop, UIElement control)
        {
            return _editorWindow.GetTopForControl(desiredTop, control);
        }

        public double GetBoundaryHeightScale()
        {
            return _editorWindow.GetBoundaryHeightScale();
        }
    }
}
