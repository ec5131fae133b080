/*
 * Wraps a Visual Studio WPF text view behind IRdiIdeSpecificEditor, answering geometry,
 * line-mapping, mouse and outlining questions from the view's current layout. The constructor
 * samples the lines already formatted in the view to fix the character width, line height and font
 * size once, so later layout changes do not update them. Document line indexes are converted to
 * viewport line indexes through an array that is rebuilt whenever OnLayoutChanged has set the
 * dirty flag. Tooltip suppression goes to a VsToolTipSuppressor that is created on the first
 * SuppressToolTips call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Outlining;
using nCrunch.Client;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Threading;
using nCrunch.Core;
using nCrunch.VSAddIn.WpfUI;
using nCrunch.VSAddIn.WpfUI.Rdi;

namespace nCrunch.VSAddIn.Shared.WpfUI.Rdi
{
    /// <summary>
    /// Viewport line indexes used throughout are positions in the view's TextViewLines collection,
    /// not document line numbers.
    /// </summary>
    public class VsRdiEditor : IRdiIdeSpecificEditor
    {
        /// <summary>
        /// Em size of the editor's default text, read once in the constructor.
        /// </summary>
        private double _codeFontSize;
        /// <summary>
        /// Estimated pixel width of one character, measured once from the longest formatted line.
        /// </summary>
        private double _charWidth;
        private double _lineHeight;
        private VsToolTipSuppressor _toolTipSuppressor;
        /// <summary>
        /// Tab size captured at construction; later changes to the setting are not picked up.
        /// </summary>
        private int _tabSize;
        private readonly WpfEditorWindow _wpfEditorWindow;
        /// <summary>
        /// Starts true so the first conversion builds the map before reading it.
        /// </summary>
        private bool _documentLineIndexToViewportLineIndexMapIsDirty = true;
        /// <summary>
        /// Indexed by document line; each entry holds the viewport line index showing that line, or
        /// -1 when no formatted line maps to it.
        /// </summary>
        private int[] _documentLineIndexToViewportLineIndexMap;
        private IOutliningManager _outliningManager;

        public VsRdiEditor(WpfEditorWindow wpfEditorWindow)
        {
            // Assigned first because both measuring helpers read the window's text view.
            _wpfEditorWindow = wpfEditorWindow;
            _charWidth = findNormalCharWidth();
            _lineHeight = findMostNormalLineHeight();
            // Gets the format map for this view through the component model service obtained from
            // the package service provider.
            IEditorFormatMap editorFormatMap = ((IComponentModel)ServiceLocator.Get<IVsPackageServiceProvider>().GetServiceLocal(typeof(SComponentModel))).GetService<IEditorFormatMapService>().GetEditorFormatMap(_wpfEditorWindow.WpfTextView);
            // DefaultTextProperties is read by reflection on the format map's runtime type, and
            // its em size becomes the code font size.
            TextFormattingRunProperties defaultTextProperties = (TextFormattingRunProperties)editorFormatMap.GetType()
                .GetProperty("DefaultTextProperties")
                .GetValue(editorFormatMap, null);
            _codeFontSize = defaultTextProperties.FontRenderingEmSize;
            _tabSize = wpfEditorWindow.GetTabSize();
        }

        public double CodeFontSize
        {
            get { return _codeFontSize; }
        }

        public double CharWidth
        {
            get { return _charWidth; }
        }

        public double LineHeight
        {
            get { return _lineHeight; }
        }

        public double ViewportLeft
        {
            get { return _wpfEditorWindow.WpfTextView.ViewportLeft; }
        }

        public double ViewportWidth
        {
            get { return _wpfEditorWindow.WpfTextView.ViewportWidth; }
        }

        public double ViewportHeight
        {
            get { return _wpfEditorWindow.WpfTextView.ViewportHeight; }
        }

        public double ViewportTop
        {
            get { return _wpfEditorWindow.WpfTextView.ViewportTop; }
        }

        /// <summary>
        /// The visible viewport is the same as the full viewport here.
        /// </summary>
        public double VisibleViewportTop
        {
            get { return ViewportTop; }
        }

        public double VisibleViewportHeight
        {
            get { return ViewportHeight; }
        }

        public int ViewportLineCount
        {
            get { return _wpfEditorWindow.WpfTextView.TextViewLines.Count; }
        }

        /// <summary>
        /// Created once and reused, so RestoreToolTips acts on the same suppressor that saved the
        /// tooltip state.
        /// </summary>
        public void SuppressToolTips()
        {
            if (_toolTipSuppressor == null)
                _toolTipSuppressor = new VsToolTipSuppressor(_wpfEditorWindow.WpfTextView);
            _toolTipSuppressor.SuppressToolTips();
        }

        /// <summary>
        /// Expects SuppressToolTips to have run first, because the suppressor is only created
        /// there.
        /// </summary>
        public void RestoreToolTips()
        {
            _toolTipSuppressor.RestoreToolTips();
        }

        public double GetLineTopY(int viewportLineIndex)
        {
            return _wpfEditorWindow.WpfTextView.TextViewLines[viewportLineIndex].Top;
        }

        public double GetLineBottomY(int viewportLineIndex)
        {
            return _wpfEditorWindow.WpfTextView.TextViewLines[viewportLineIndex].Bottom;
        }

        /// <summary>
        /// Picks the formatted line with the most characters (the first one wins a tie) and divides
        /// its pixel width by its character count; for example 736 pixels over 80 characters gives
        /// 9.2. With no lines, or a longest line that is empty, 9.2 is returned instead.
        /// </summary>
        private double findNormalCharWidth()
        {
            ITextViewLine longestLine = null;
            foreach (ITextViewLine l in _wpfEditorWindow.WpfTextView.TextViewLines)
            {
                if (longestLine != null)
                    if (l.Extent.Length <= longestLine.Extent.Length)
                        continue;
                longestLine = l;
            }

            if (longestLine == null || longestLine.Extent.Length == 0)
                return 9.2f;

            return longestLine.Width/longestLine.Extent.Length;
        }

        /// <summary>
        /// Counts how many formatted lines share each height and returns the most common one; for
        /// heights 15, 15, 15 and 20 the result is 15. With no formatted lines it falls back to 11.
        /// </summary>
        private double findMostNormalLineHeight()
        {
            var lineHeights = new Dictionary<double, int>(4);

            foreach (IWpfTextViewLine l in _wpfEditorWindow.WpfTextView.TextViewLines)
            {
                int existing;
                if (lineHeights.TryGetValue(l.Height, out existing))
                    lineHeights[l.Height] = existing + 1;
                else
                    lineHeights[l.Height] = 1;
            }

            if (lineHeights.Count == 0)
                return 11d;

            // On a tie, the height that the dictionary enumerates first is kept.
            return lineHeights.OrderByDescending(l => l.Value).First().Key;
        }

        /// <summary>
        /// Maps the start of the first formatted line to a line number in the view's own snapshot;
        /// needs at least one formatted line.
        /// </summary>
        public int GetTopVisibleLineIndex()
        {
            var viewportLine = _wpfEditorWindow.WpfTextView.TextViewLines[0];
            return viewportLine.Snapshot.GetLineFromPosition((int)viewportLine.Start).LineNumber;
        }

        /// <summary>
        /// Same as above for the last formatted line, so a line only partly in view can still be
        /// counted.
        /// </summary>
        public int GetBottomVisibleLineIndex()
        {
            var viewportLine = _wpfEditorWindow.WpfTextView.TextViewLines[_wpfEditorWindow.WpfTextView.TextViewLines.Count - 1];
            return viewportLine.Snapshot.GetLineFromPosition((int)viewportLine.Start).LineNumber;
        }

        /// <summary>
        /// Returns NaN for a negative index, an empty line, or a column at or past the line's end.
        /// Otherwise it returns the left edge of the marker geometry of the text element at that
        /// column. For example, a line starting at position 100 with End 110 and column 12 reaches
        /// 112, which gives NaN.
        /// </summary>
        public double GetXPositionOfTextCharacter(int viewportLineIndex, int columnIndex)
        {
            if (columnIndex < 0 || viewportLineIndex < 0)
                return double.NaN;

            var wpfTextViewLine = _wpfEditorWindow.WpfTextView.TextViewLines[viewportLineIndex];

            if (wpfTextViewLine.Length == 0)
                return double.NaN;

            // Columns count characters from the line start, so a tab counts as a single column
            // here.
            if (wpfTextViewLine.Start.Position + columnIndex >= wpfTextViewLine.End.Position)
                return double.NaN;

            return
                _wpfEditorWindow.WpfTextView.TextViewLines.GetLineMarkerGeometry(wpfTextViewLine.GetTextElementSpan(
                    new SnapshotPoint(_wpfEditorWindow.WpfTextView.TextSnapshot, wpfTextViewLine.Start.Position + columnIndex)))
                    .Bounds.Left;
        }

        /// <summary>
        /// Extent leaves out the line break.
        /// </summary>
        public string GetLineText(int viewportLineIndex)
        {
            return _wpfEditorWindow.WpfTextView.TextViewLines[viewportLineIndex].Extent.GetText();
        }

        public Point GetLocationOnScreen(UIElement uiElement)
        {
            return uiElement.GetLocationOnScreen();
        }

        public IntPtr GetParentWindowHandle(UIElement uiElement)
        {
            return uiElement.GetParentWindowHandle();
        }

        public Point GetMousePosition(UIElement uiElement)
        {
            return Mouse.GetPosition(uiElement);
        }

        /// <summary>
        /// True when the element directly under the mouse does not sit inside an element of type T.
        /// </summary>
        public bool IsMouseNotOver<T>()
        {
            return !Mouse.DirectlyOver.IsChildOfElementWithType<T>();
        }

        /// <summary>
        /// Uses the event's button state when an event is supplied, and otherwise reads the current
        /// global mouse state.
        /// </summary>
        public bool IsLeftMouseButtonPressed(MouseEventArgs mouseEventArgs)
        {
            if (mouseEventArgs == null)
                return Mouse.LeftButton == MouseButtonState.Pressed;
            return mouseEventArgs.LeftButton == MouseButtonState.Pressed;
        }

        public Point GetViewportLocation(UIElement uiElement)
        {
            // Translates the element's top-left corner into the text view's coordinate space.
            return uiElement.TranslatePoint(new Point(0.0, 0.0), (UIElement)_wpfEditorWindow.WpfTextView);
        }

        /// <summary>
        /// Fetched from the package service provider on first use and cached afterwards.
        /// </summary>
        public IOutliningManager OutliningManager
        {
            get
            {
                if (_outliningManager != null)
                    return _outliningManager;

                _outliningManager = (IOutliningManager)ServiceLocator.Get<IVsPackageServiceProvider>().GetOutliningManager(_wpfEditorWindow.WpfTextView);
                return _outliningManager;
            }
        }

        public FilePath DocumentFilePath
        {
            get { return _wpfEditorWindow.DocumentFilePath; }
        }

        public bool IsEditorReadyForAttachment
        {
            get
            {
                // The null check comes first so the later conditions never read a missing view; a
                // view with no formatted lines is not ready yet.
                return _wpfEditorWindow.WpfTextView != null &&
                       !_wpfEditorWindow.WpfTextView.IsClosed &&
                       _wpfEditorWindow.IsInitialised &&
                       _wpfEditorWindow.WpfTextView.TextViewLines.Count > 0;
            }
        }

        /// <summary>
        /// Counts formatted view lines, the same as ViewportLineCount, not lines in the document.
        /// </summary>
        public int LineCount
        {
            get { return _wpfEditorWindow.WpfTextView.TextViewLines.Count; }
        }

        public double ScaleFactor
        {
            get { return ServiceLocator.Get<IUIScaling>().GetSystemScale(); }
        }

        public int TabSize
        {
            get 
            {
                return _tabSize;
            }
        }

        public UpdatedEditorContent GetWindowBufferContent()
        {
            return _wpfEditorWindow.GetWindowBufferContent();
        }

        public LightweightColor GetBackgroundColor()
        {
            // Expects the view background to be a SolidColorBrush; any other brush type makes the
            // cast throw.
            var solidColorBrush = (SolidColorBrush)_wpfEditorWindow.WpfTextView.Background;
            return solidColorBrush.Color.ToLightweightColor();
        }

        public Canvas GetTextWindowCanvas()
        {
            // Takes the first child of the first child of the text view's visual tree and expects
            // it to be a Canvas, so it depends on that tree layout; a null view throws
            // InvalidOperationException.
            var canvas = (Canvas)VisualTreeHelper.GetChild(VisualTreeHelper.GetChild((DependencyObject)_wpfEditorWindow.WpfTextView ?? throw new InvalidOperationException("Could not get WpfTextView"), 0), 0);
            return canvas;
        }

        /// <summary>
        /// Rebuilds the map when the dirty flag is set, then returns -1 for indexes outside the
        /// document or for lines that no formatted view line shows, such as collapsed or
        /// scrolled-out lines.
        /// </summary>
        public int ConvertDocumentLineIndexToViewportLineIndex(int documentLineIndex)
        {
            if (_documentLineIndexToViewportLineIndexMapIsDirty)
                rebuildDocumentLineIndexToViewportLineIndexMap();

            if (documentLineIndex >= _documentLineIndexToViewportLineIndexMap.Length || documentLineIndex < 0)
                return -1;

            return _documentLineIndexToViewportLineIndexMap[documentLineIndex];
        }

        /// <summary>
        /// Reuses the array unless the document line count changed, resets every entry to -1, and
        /// then records each viewport line under the document line it maps to.
        /// </summary>
        private void rebuildDocumentLineIndexToViewportLineIndexMap()
        {
            int documentLineCount = _wpfEditorWindow.WpfTextView.TextSnapshot.LineCount;
            if (_documentLineIndexToViewportLineIndexMap == null || documentLineCount != _documentLineIndexToViewportLineIndexMap.Length)
                _documentLineIndexToViewportLineIndexMap = new int[documentLineCount];

            for (int i = 0; i < _documentLineIndexToViewportLineIndexMap.Length; i++)
                _documentLineIndexToViewportLineIndexMap[i] = -1;

            for (int v = 0; v < _wpfEditorWindow.WpfTextView.TextViewLines.Count; v++)
            {
                var documentLine = ConvertViewportLineIndexToDocumentLineIndex(v);
                if (documentLine < 0 || documentLine >= _documentLineIndexToViewportLineIndexMap.Length)
                    continue;

                _documentLineIndexToViewportLineIndexMap[documentLine] = v;
            }
        }

        /// <summary>
        /// Maps the start of the view line down through the buffer graph to the data buffer and
        /// returns that buffer's zero-based line number, or -1 when the point has no mapping there.
        /// </summary>
        public int ConvertViewportLineIndexToDocumentLineIndex(int viewportLineIndex)
        {
            var wpfTextView = _wpfEditorWindow.WpfTextView;
            var textViewLine = wpfTextView.TextViewLines[viewportLineIndex];

            var mappedSnapshotPoint = wpfTextView.BufferGraph.MapDownToBuffer(textViewLine.Start, PointTrackingMode.Negative,
                wpfTextView.TextViewModel.DataBuffer, PositionAffinity.Successor);

            if (mappedSnapshotPoint != null)
                return mappedSnapshotPoint.Value.Snapshot.GetLineNumberFromPosition(mappedSnapshotPoint.Value.Position);
            else
                return -1;
        }

        /// <summary>
        /// Takes a viewport line index, like GetLineTopY.
        /// </summary>
        public double GetLineTop(int mappedLine)
        {
            return _wpfEditorWindow.WpfTextView.TextViewLines[mappedLine].Top;
        }

        /// <summary>
        /// The index is passed unchanged to the coverage bar.
        /// </summary>
        public WpfCoverageMarker GetMarkerForLine(int lineIndex)
        {
            return _wpfEditorWindow.CoverageBar.GetMarker(lineIndex);
        }

        public Point GetCanvasPointFromScreen(Point screenPoint)
        {
            return GetTextWindowCanvas().PointFromScreen(screenPoint);
        }

        /// <summary>
        /// No preparation is needed for this editor.
        /// </summary>
        public void PrepareForAttachment(SelectedDocumentLine selectedDocumentLine)
        {
        }

        /// <summary>
        /// Expands every collapsed region (the predicate accepts all) from the start of the first
        /// line to the end of the last, excluding its line break. Line numbers refer to the view's
        /// snapshot and must exist in it, or the line lookup throws.
        /// </summary>
        public void ExpandRegionsBetween(int startLineIndex, int endLineIndex)
        {
            OutliningManager.ExpandAll(new SnapshotSpan(_wpfEditorWindow.WpfTextView.TextSnapshot.GetLineFromLineNumber(startLineIndex).Start, _wpfEditorWindow.WpfTextView.TextSnapshot.GetLineFromLineNumber(endLineIndex).End), _ => true);
        }

        /// <summary>
        /// Only marks the map dirty; the rebuild happens on the next conversion.
        /// </summary>
        public void OnLayoutChanged()
        {
            _documentLineIndexToViewportLineIndexMapIsDirty = true;
        }

        public void BeginUpdate()
        {
        }

        public void EndUpdate()
        {
        }

        public bool IsMouseOver(UIElement uiElement)
        {
            return uiElement.IsMouseOver;
        }

        /// <summary>
        /// The desired top is returned unchanged.
        /// </summary>
        public double GetTopForControl(double desiredTop, UIElement control)
        {
            return desiredTop;
        }

        /// <summary>
        /// Fixed scale applied to boundary heights for this editor.
        /// </summary>
        public double GetBoundaryHeightScale()
        {
            return 0.8;
        }

        /// <summary>
        /// Every position is accepted as valid.
        /// </summary>
        public bool IsValidViewportPosition(double position)
        {
            return true;
        }
    }
}
