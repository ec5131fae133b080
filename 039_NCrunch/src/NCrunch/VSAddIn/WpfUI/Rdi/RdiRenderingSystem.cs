/*
 * Wraps an IDE-specific editor for the runtime data overlay. It fixes theme colours at
 * construction, maps document line and column indexes to viewport, canvas and screen coordinates,
 * and positions overlay elements on the canvas. Most coordinate methods first convert a document
 * line to a viewport line and return -1 or NaN when that line is not on screen, so callers must
 * check for those values. It also copies data values to the clipboard and opens the data point
 * search popup by publishing an event. A static cache of retained overlay state, keyed by frame
 * identifier, is shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using nCrunch.Client;
using nCrunch.Client.Settings;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Settings;
using nCrunch.TestRuntime;
using nCrunch.TestRuntime.RuntimeDataInspection;
using nCrunch.VSAddIn.WpfUI.Rdi.DataViewers;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiRenderingSystem
    {
        /// <summary>
        /// Static, so every rendering system shares it. ArrangeRetainedState reads and fills it.
        /// </summary>
        public static LightweightCache<RdiScopeFrameIdentifier, RdiOverlayRetainedState> RetainedStateByFrameId = new LightweightCache<RdiScopeFrameIdentifier, RdiOverlayRetainedState>(100u);

        private readonly IRdiIdeSpecificEditor _editorWindow;
        private readonly RdiOverlay _overlay;
        private readonly bool _autoAdjustMarkerColors;
        private readonly Dictionary<ulong, IRdiDataViewer> _dataViewersByDataTypeHandlerId;

        public RdiRenderingSystem(IRdiIdeSpecificEditor editorWindow, UpdatedEditorContent windowContent, RdiOverlay overlay, LightweightColor foregroundColor, LightweightColor backgroundColor, Dictionary<ulong, IRdiDataViewer> dataViewersByDataTypeHandlerId)
        {
            _editorWindow = editorWindow;
            WindowContent = windowContent;
            _overlay = overlay;
            ForegroundColor = foregroundColor;
            BackgroundColor = backgroundColor;
            UseDarkColor = !foregroundColor.IsDark;
            _autoAdjustMarkerColors = ServiceLocator.Get<ClientSettings>().AutoAdjustMarkerColors.Get();

            // These calls must stay after ForegroundColor and _autoAdjustMarkerColors are
            // assigned, because ensureColorIsVisible reads both.
            HighlightColor = ensureColorIsVisible(ServiceLocator.Get<ClientSettings>().RdiHighlightColor.Get());
            InactiveMarkerColor = ensureColorIsVisible(ServiceLocator.Get<ClientSettings>().MarkerColorNoCoverage.Get());
            _dataViewersByDataTypeHandlerId = dataViewersByDataTypeHandlerId;
            // The mouse-over colour is adjusted against the background by MakeVisibleOver,
            // whatever the auto-adjust setting.
            MouseOverColor = LightweightColor.Colors.DarkCyan.MakeVisibleOver(BackgroundColor);
        }

        public bool UseDarkColor { get; }
        public LightweightColor MouseOverColor { get; }
        public LightweightColor ForegroundColor { get; }
        public LightweightColor BackgroundColor { get; }
        public LightweightColor HighlightColor { get; }
        /// <summary>
        /// AsyncTransitionColor and ActiveMarkerColor keep default values until SetMarkerColors
        /// runs.
        /// </summary>
        public LightweightColor AsyncTransitionColor { get; private set; }
        public LightweightColor ActiveMarkerColor { get; private set; }
        public LightweightColor InactiveMarkerColor { get; private set; }
        public RdiOverlay Overlay => _overlay;
        public double CodeFontSize => _editorWindow.CodeFontSize;
        /// <summary>
        /// Null until assigned directly or by ArrangeRetainedState.
        /// </summary>
        public RdiOverlayRetainedState RetainedState { get; set; }

        /// <summary>
        /// Only a call made while RetainedState is null has any effect. Later calls keep the
        /// existing state, even for a different frameId. Otherwise it reuses the cached state for
        /// frameId, or creates one and stores it, so overlays for the same frame share one object.
        /// </summary>
        public void ArrangeRetainedState(RdiScopeFrameIdentifier frameId)
        {
            if (RetainedState != null)
                return;

            var existing = RetainedStateByFrameId.TryGetCachedValue(frameId);
            if (existing != null)
            {
                RetainedState = existing;
                return;
            }

            RetainedState = new RdiOverlayRetainedState();
            RetainedStateByFrameId.StoreCachedValue(frameId, RetainedState);
        }

        public void SetMarkerColors(LightweightColor activeMarkerColor)
        {
            ActiveMarkerColor = ensureColorIsVisible(activeMarkerColor);
            AsyncTransitionColor = ensureColorIsVisible(LightweightColor.Colors.Orange);
        }

        /// <summary>
        /// A null value copies nothing. Custom payloads are rendered by their data viewer into an
        /// image, and everything else goes to the clipboard as ToString text.
        /// </summary>
        public void TryCopyDataValueToClipboard(RdiDataPointValue value)
        {
            if (value.Value == null)
                return;

            if (value.Value is RdiCustomDataTypePayload customData)
            {
                var bitmapSource = GetDataViewerForDataType(customData.RdiDataTypeHandlerId).CreateViewingPane(customData.CustomData, ForegroundColor, BackgroundColor).CaptureAsImage();
                // After the image is placed, a private field named _renderTargetBitmap is read
                // from the captured image by reflection and disposed when it exists and is
                // IDisposable.
                System.Windows.Clipboard.SetImage((System.Windows.Media.Imaging.BitmapSource) bitmapSource);

                (bitmapSource.GetType().GetField("_renderTargetBitmap")?.GetValue(bitmapSource) as IDisposable)?.Dispose();
                return;
            }

            System.Windows.Clipboard.SetText(value.Value.ToString());
        }

        public IRdiDataViewer GetDataViewerForDataType(ulong dataTypeHandlerId)
        {
            // Dictionary indexer: an id with no registered viewer throws KeyNotFoundException.
            return _dataViewersByDataTypeHandlerId[dataTypeHandlerId];
        }

        /// <summary>
        /// Acts only when the auto-adjust setting is on. If the colour would be invisible over the
        /// inverted foreground, the inverted colour is returned instead; otherwise the colour is
        /// unchanged.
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
        /// Returns -1 when the line is outside the viewport's lines.
        /// </summary>
        public double GetXPositionOfTextCharacter(int lineIndex, int columnIndex)
        {
            var linearLineIndex = _editorWindow.ConvertDocumentLineIndexToViewportLineIndex(lineIndex);
            if (linearLineIndex < 0 || linearLineIndex >= _editorWindow.ViewportLineCount)
                return -1;

            var position = _editorWindow.GetXPositionOfTextCharacter(linearLineIndex, columnIndex);
            // Equals is used because NaN == NaN is false. When the editor yields NaN and the line
            // exists in the content, the x position is computed from the raw line text, char width
            // and tab size. A NaN for a line outside the content is returned unchanged.
            if (position.Equals(double.NaN) && lineIndex < WindowContent.SplitNewContent.Length && lineIndex >= 0)
                return RdiColumnLocator.LocateColumnXPosition(WindowContent.SplitNewContent[lineIndex], columnIndex, _editorWindow.CharWidth, _editorWindow.TabSize);
            return position;
        }

        public UpdatedEditorContent WindowContent { get; set; }

        /// <summary>
        /// Places a control-flow marker one line height left of the line's first non-whitespace
        /// character. isEstimate stays true when the line is off screen and the position comes from
        /// counting text; -1 means no position.
        /// </summary>
        public double GetBestControlFlowMarkerXPosition(int lineIndex, out bool isEstimate)
        {
            isEstimate = true;

            if (lineIndex < 0 || lineIndex >= WindowContent.SplitNewContent.Length)
                return -1;

            var linearLineIndex = _editorWindow.ConvertDocumentLineIndexToViewportLineIndex(lineIndex);

            if (linearLineIndex < 0 || linearLineIndex >= _editorWindow.ViewportLineCount)
            {
                // Off-screen estimate: each leading space adds CharWidth and each tab a full
                // CharWidth * TabSize, stopping at the first other character. Example: four spaces
                // with CharWidth 7 and LineHeight 14 give 28 - 14 = 14.
                var currentOffset = 0.0;
                var entireLineText = WindowContent.SplitNewContent[lineIndex];
                for (var i = 0; i < entireLineText.Length; i++)
                {
                    if (entireLineText[i] == ' ')
                        currentOffset += _editorWindow.CharWidth;
                    else if (entireLineText[i] == '\t')
                        currentOffset += _editorWindow.CharWidth * _editorWindow.TabSize;
                    else
                        break;
                }

                // A line with no leading whitespace gives no estimate and returns -1.
                if (currentOffset > 0)
                {
                    currentOffset -= _editorWindow.LineHeight;
                    return currentOffset;
                }

                return -1;
            }

            isEstimate = false;

            // On-screen lines use the editor's measured position of the first non-space, non-tab
            // character. A blank or all-whitespace line returns -1 with isEstimate false.
            var lineText = _editorWindow.GetLineText(linearLineIndex);
            for (var i = 0; i < lineText.Length; i++)
            {
                if (lineText[i] != ' ' && lineText[i] != '\t')
                    return _editorWindow.GetXPositionOfTextCharacter(linearLineIndex, i) - _editorWindow.LineHeight;
            }

            return -1;
        }

        public double LineHeight => _editorWindow.LineHeight;

        public double ViewportLeft => _editorWindow.ViewportLeft;

        public double VisibleViewportHeight => _editorWindow.VisibleViewportHeight;

        public double ScaleFactor => _editorWindow.ScaleFactor;

        /// <summary>
        /// Returns NaN when the line has no viewport index or its top is not a valid viewport
        /// position. Otherwise the line top is made relative to the viewport top and to the
        /// overlay's own Canvas.Top. If the overlay has no Canvas.Top set, GetTop yields NaN and so
        /// does the result.
        /// </summary>
        public double ConvertLineIndexToCanvasVerticalOffset(int lineIndex)
        {
            var linearViewportLineIndex = _editorWindow.ConvertDocumentLineIndexToViewportLineIndex(lineIndex);
            if (linearViewportLineIndex < 0)
                return double.NaN;
            var lineTop = _editorWindow.GetLineTopY(linearViewportLineIndex);
            if (!_editorWindow.IsValidViewportPosition(lineTop))
                return double.NaN;
            var canvasTopOffset = Canvas.GetTop(_overlay);
            return lineTop - _editorWindow.ViewportTop - canvasTopOffset;
        }

        /// <summary>
        /// Unlike the canvas conversion, this measures from the visible viewport top, ignores the
        /// overlay's canvas offset and rejects only a negative line top.
        /// </summary>
        public double ConvertLineIndexToVisibleViewportTop(int lineIndex)
        {
            var linearViewportLineIndex = _editorWindow.ConvertDocumentLineIndexToViewportLineIndex(lineIndex);
            if (linearViewportLineIndex < 0)
                return double.NaN;
            var lineTop = _editorWindow.GetLineTopY(linearViewportLineIndex);
            if (lineTop < 0)
                return double.NaN;
            return lineTop - _editorWindow.VisibleViewportTop;
        }

        /// <summary>
        /// A line is visible when its viewport index falls between 0 and ViewportLineCount - 1.
        /// </summary>
        public bool LineIndexIsVisible(int lineIndex)
        {
            var linearViewportLineIndex = _editorWindow.ConvertDocumentLineIndexToViewportLineIndex(lineIndex);
            return linearViewportLineIndex >= 0 && linearViewportLineIndex < _editorWindow.ViewportLineCount;
        }

        /// <summary>
        /// Every renderable element must be a UIElement, since it is cast directly. It is hidden
        /// when its line is off screen, when it starts left of the viewport, or when its top cannot
        /// be computed. Otherwise it is placed, layered by ZIndex and shown only if
        /// VisibleByDefault.
        /// </summary>
        public void AlignRenderableElementWithViewport(IRdiRenderableElement renderableElement)
        {
            var element = (UIElement) renderableElement;

            if (!LineIndexIsVisible(renderableElement.LineIndex))
            {
                element.Visibility = Visibility.Hidden;
                return;
            }

            // Subtracts the horizontal scroll position, so a negative result means the element
            // starts left of the viewport.
            var left = renderableElement.Left - _editorWindow.ViewportLeft;
            if (left < 0)
            {
                element.Visibility = Visibility.Hidden;
                return;
            }

            var top = ConvertLineIndexToCanvasVerticalOffset(renderableElement.LineIndex) + renderableElement.VerticalOffset;
            // NaN from the offset conversion means the line has no valid position.
            if (double.IsNaN(top) || double.IsInfinity(top))
            {
                element.Visibility = Visibility.Hidden;
                return;
            }

            Canvas.SetTop(element, top);
            Canvas.SetLeft(element, left);
            Panel.SetZIndex(element, renderableElement.ZIndex);

            if (renderableElement.VisibleByDefault)
                element.Visibility = Visibility.Visible;
            else
                element.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// This and the other one-line members that follow forward straight to the editor window.
        /// </summary>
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
        /// Builds the search popup request and publishes it on the EventRouter. The screen point is
        /// converted to a Windows Forms point against the owner's parent window.
        /// </summary>
        public void OpenDataValueSearchPopup(UIElement owner, RdiDataPoint dataPoint)
        {
            var screenLocation = new Point(0, 0);
            var parentWindowHandle = IntPtr.Zero;
            var viewportLocation = _editorWindow.GetViewportLocation(owner);
            screenLocation = GetLocationOnScreen(owner);
            parentWindowHandle = GetParentWindowHandle(owner);

            // Near the bottom edge the popup is moved up. Example: visible height 600 and owner Y
            // 540 leave 60, under 100, so 100 is subtracted from the screen Y.
            var distanceFromEditorBottom = _editorWindow.VisibleViewportHeight - viewportLocation.Y;
            if (distanceFromEditorBottom < 100)
            {
                screenLocation.Y -= 100;
                viewportLocation = _editorWindow.GetViewportLocation(owner);
                distanceFromEditorBottom = _editorWindow.VisibleViewportHeight - viewportLocation.Y;
            }

            var distanceFromEditorRight = _editorWindow.ViewportWidth - viewportLocation.X;

            var dataPointId = dataPoint.DurableId;
            // Indexer lookup: the data point must have a marker location in the presentable frame,
            // or KeyNotFoundException is thrown. The filter is null when none targets this data
            // point.
            var markerLocation = Overlay.PresentableFrame.MarkerLocationByDataPoint[dataPointId];
            var dataPointFilter = Overlay.PresentableFrame.DataPointFilters.FirstOrDefault(d => d.DataPoint == dataPointId);

            var presentableFrame = Overlay.PresentableFrame;
            // A data point counts as stateful only when its recorded data type is State. A missing
            // entry counts as not stateful.
            var isStateful = false;
            if (Overlay.PresentableFrame.DataTypesByDataPoint.ContainsKey(dataPointId))
                isStateful = Overlay.PresentableFrame.DataTypesByDataPoint[dataPointId] == RdiDataReferenceDataType.State;
            EventRouter.Publish(new RdiDataPointSearchPopupRequestedEvent(
                screenLocation.ToWinformsPoint(parentWindowHandle), 
                parentWindowHandle, 
                new RdiDataPointSearchPopupInfo(presentableFrame.TestsUnderAggregation, dataPointId, new RdiDataPointFilterContext(markerLocation.CompiledLineIndex, Overlay.DocumentFilePath), dataPointFilter, Overlay.PresentableFrame.DataPointFilters, Overlay.PresentableFrame.RequestId, isStateful, distanceFromEditorRight, distanceFromEditorBottom)));
        }

        /// <summary>
        /// Forwarded to the editor, paired with EndUpdate.
        /// </summary>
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
