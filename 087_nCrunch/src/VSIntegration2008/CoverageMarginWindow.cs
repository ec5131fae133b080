/*
 * Draws coverage glyphs over a text view's window and turns clicks on them into commands or
 * context menus. Initialise subclasses the view's window handle through an OverlayWindow and hooks
 * two events: a filter that runs before the window's own handling and can swallow mouse-button
 * messages, and a callback that runs after it for paint and mouse-move messages. Each paint that
 * gets past its checks rebuilds _visibleMarkers with the drawn positions. Mouse moves scan that
 * list to set _hoveredMarker, and clicks act on _hoveredMarker. A click therefore does something
 * only after a paint has filled the list and a mouse move has picked a glyph.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using NCrunch.VSAddIn.UI;
using nCrunch.Client;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Common;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI;

namespace nCrunch.VSIntegration2008
{
    internal sealed class CoverageMarginWindow : EditorWindow
    {
        /// <summary>
        /// Win32 message identifiers matched in PreHandleMessage and HandleSubclassedWindowMessage.
        /// </summary>
        private const int WM_PAINT = 0x000F;
        private const int WM_MOUSEMOVE = 0x0200;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int WM_RBUTTONUP = 0x0205;

        /// <summary>
        /// RedrawWindow flags used together in UpdateMarkers: invalidate the window, erase its
        /// background, and include its child windows.
        /// </summary>
        private const int RDW_INVALIDATE = 0x0001;
        private const int RDW_ERASE = 0x0004;
        private const int RDW_ALLCHILDREN = 0x0080;

        /// <summary>
        /// Cursor position taken from the lParam of the latest WM_MOUSEMOVE.
        /// </summary>
        private ushort lastX, lastY;
        private IErrorHandler _errorHandler;
        /// <summary>
        /// Glyphs from the latest paint, in drawing order; HandlePaint swaps in a new list rather
        /// than clearing this one.
        /// </summary>
        private List<MarkerGlyph> _visibleMarkers = new List<MarkerGlyph>();

        /// <summary>
        /// One GDI+ object per colour, reused across paints; nothing in this class removes entries,
        /// so they live as long as the window object.
        /// </summary>
        private readonly IDictionary<Color, SolidBrush> _brushCache = new Dictionary<Color, SolidBrush>();
        private readonly IDictionary<Color, Pen> _penCache = new Dictionary<Color, Pen>();

        /// <summary>
        /// Glyph under the cursor as of the last mouse move, or null; both click handlers read it.
        /// </summary>
        private MarkerGlyph _hoveredMarker;
        private OverlayWindow _overlay;
        private IntPtr _handle;

        public CoverageMarginWindow()
        {
        }

        /// <summary>
        /// The _errorHandler null check limits the setup below to the first call, so later calls
        /// don't subclass the handle again or attach the handlers twice; base initialisation runs
        /// every time.
        /// </summary>
        public override void Initialise(VSWindowFrame windowFrame, bool isFullscreen)
        {
            base.Initialise(windowFrame, isFullscreen);

            if (_errorHandler != null)
                return;

            _errorHandler = ServiceLocator.Get<IErrorHandler>();
            _handle = TextView.GetWindowHandle();
            _overlay = new OverlayWindow(_handle);
            _overlay.SubclassedWindowMessage += HandleSubclassedWindowMessage;
            _overlay.BeforeSubclassedMessage += PreHandleMessage;
        }

        /// <summary>
        /// Returning true makes OverlayWindow skip both the window's own WndProc and the
        /// after-callback, so the message is consumed. A right button down over a glyph is consumed
        /// with no action, and the right button up opens the menu. Exceptions are logged and the
        /// message then passes through.
        /// </summary>
        private bool PreHandleMessage(ref Message m)
        {
            try
            {
                if (m.Msg == WM_LBUTTONDOWN)
                {
                    if (HandleLeftClick(m))
                        return true;
                }

                if (m.Msg == WM_RBUTTONDOWN)
                {
                    if (IsHoveringOverAMarker(m))
                        return true;
                }

                if (m.Msg == WM_RBUTTONUP)
                {
                    if (HandleRightClick(m))
                        return true;
                }
            }
            catch (Exception ex)
            {
                _errorHandler.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Runs after the window's own WndProc, so glyphs are painted on top of what the editor
        /// drew.
        /// </summary>
        private void HandleSubclassedWindowMessage(ref Message m)
        {
            try
            {
                if (m.Msg == WM_PAINT)
                    HandlePaint(ref m);

                if (m.Msg == WM_MOUSEMOVE)
                    HandleMouseMove(m);
            }
            catch (Exception ex)
            {
                _errorHandler.LogException(ex);
            }
        }

        /// <summary>
        /// Invalidating the overlay makes Windows send a WM_PAINT, which reaches HandlePaint
        /// through the after-callback.
        /// </summary>
        public override void UpdateMarkers()
        {
            Win32.RedrawWindow(new HandleRef(_overlay, _overlay.Handle), null, new HandleRef(null, IntPtr.Zero), RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN);
        }

        /// <summary>
        /// The message isn't inspected; the answer depends only on the state left by the last mouse
        /// move.
        /// </summary>
        private bool IsHoveringOverAMarker(Message m)
        {
            return _hoveredMarker != null;
        }

        private bool HandleRightClick(Message m)
        {
            if (_hoveredMarker != null)
            {
                ContextMenuHelper.OpenContextMenu(
                    _hoveredMarker.GetMarker().CreateCommandContext(Cursor.Position, _hoveredMarker.GetMarker().LineNumber)
                        .WithObject(Win32.GetForegroundWindow()), ServiceLocator.Get<IUIScaling>().GetScalingFactor(_handle));
                // Clearing the hover means another right click does nothing until a mouse move
                // finds a glyph again.
                _hoveredMarker = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike HandleRightClick, this leaves _hoveredMarker set, so repeated left clicks without
        /// moving repeat the default command.
        /// </summary>
        private bool HandleLeftClick(Message m)
        {
            if (_hoveredMarker != null)
            {
                CommandContext context =
                    _hoveredMarker.GetMarker().CreateCommandContext(Cursor.Position, _hoveredMarker.GetMarker().LineNumber)
                        .WithObject(Win32.GetForegroundWindow());
                ServiceLocator.Get<IContextualCommandController>().ExecuteDefaultCommand(context);

                return true;
            }
            return false;
        }

        private void HandleMouseMove(Message m)
        {
            // Casting through int keeps the 32 bits of the lParam before they are split into two
            // 16-bit halves.
            uint lParam = (uint) (int) m.LParam;

            lastX = LoWord(lParam);
            lastY = HiWord(lParam);

            foreach (MarkerGlyph marker in _visibleMarkers)
            {
                if (lastY > (marker.GetX() + marker.GetWidth()))
                    break;

                // The first glyph in the list whose HitTest matches wins, and the scan stops
                // there.
                if (marker.HitTest(lastY, lastX))
                {
                    Cursor.Current = Cursors.Hand;
                    _hoveredMarker = marker;
                    return;
                }
            }

            // Only a hand cursor is reset, so any other cursor current at the time is left alone.
            if (Cursor.Current == Cursors.Hand)
                Cursor.Current = Cursors.Default;

            _hoveredMarker = null;
        }

        /// <summary>
        /// The XOR flips only the top 16 bits, which the ushort cast then drops, so the result is
        /// the low 16 bits; for 0x00320014 it yields 20.
        /// </summary>
        private static ushort HiWord(uint number)
        {
            uint num = number;
            return (ushort) (num ^ 4294901760u);
        }

        /// <summary>
        /// Shifting right by 16 keeps the high 16 bits; for 0x00320014 it yields 50.
        /// </summary>
        private static ushort LoWord(uint number)
        {
            uint num = number;
            return (ushort) (num >> 16);
        }

        private void HandlePaint(ref Message m)
        {
            // With no markers, or when NumberOfVisibleLines is non-zero, nothing is drawn and the
            // previous glyph list is kept for hit testing.
            if ((Markers.Length == 0) || (NumberOfVisibleLines() != 0))
                return;

            _visibleMarkers = new List<MarkerGlyph>(Markers.Length);

            using (Graphics brush = Graphics.FromHwnd(_overlay.Handle))
            {
                // The row index is both the editor line and the index into Markers; the end is
                // exclusive, so with top row 10, last row 40 and 25 markers, rows 10 to 24 are
                // drawn.
                for (int index = getTopRow(); index < Math.Min(Markers.Length, GetLastVisibleRow()); index++)
                    DrawMarker(brush, index, Markers[index]);
            }
        }

        private void DrawMarker(Graphics graphicsWidget, int line, CoverageMarker marker)
        {
            // Null entries draw nothing and get no glyph, so they can't be hovered or clicked.
            if (marker == null)
                return;

            POINT[] ptFinalPoint = new POINT[1];
            TextView.GetPointOfLineColumn(line, 0, ptFinalPoint);
            // Only a point inside this range is drawn and recorded; any other point leaves the
            // line without a glyph.
            if (ptFinalPoint[0].y > 0 && ptFinalPoint[0].y < 5000 && ptFinalPoint[0].x >= 0 && ptFinalPoint[0].x < 5000)
            {
                Color color = Color.FromArgb(marker.Color.ToArgb());

                // A marker with covering exceptions is drawn as a cross made of two 3-pixel lines,
                // and any other marker as a filled circle. Alpha below 255 selects the smaller
                // shape: a 9 by 7 cross instead of 11 by 10, or a 7-pixel circle instead of 10.
                if (marker.CoveringExceptions.Length > 0)
                {
                    if (marker.Color.Alpha < 255)
                    {
                        Pen pen = GetCachedPen(color);
                        graphicsWidget.DrawLine(pen, ptFinalPoint[0].x + 1, ptFinalPoint[0].y + 5, ptFinalPoint[0].x + 9, ptFinalPoint[0].y + 12);
                        graphicsWidget.DrawLine(pen, ptFinalPoint[0].x + 9, ptFinalPoint[0].y + 6, ptFinalPoint[0].x, ptFinalPoint[0].y + 12);
                    }
                    else
                    {
                        Pen pen = GetCachedPen(color);
                        graphicsWidget.DrawLine(pen, ptFinalPoint[0].x, ptFinalPoint[0].y + 4, ptFinalPoint[0].x + 11, ptFinalPoint[0].y + 14);
                        graphicsWidget.DrawLine(pen, ptFinalPoint[0].x + 11, ptFinalPoint[0].y + 4, ptFinalPoint[0].x, ptFinalPoint[0].y + 14);
                    }
                }
                else
                {
                    if (marker.Color.Alpha < 255)
                    {
                        SolidBrush brush = GetCachedBrush(color);
                        graphicsWidget.FillEllipse(brush, ptFinalPoint[0].x + 1, ptFinalPoint[0].y + 5, 7, 7);
                    }
                    else
                    {
                        SolidBrush brush = GetCachedBrush(color);
                        graphicsWidget.FillEllipse(brush, ptFinalPoint[0].x, ptFinalPoint[0].y + 4, 10, 10);
                    }
                }

                // The hit box is always 10 by 10 at the line's point, whichever shape size was
                // drawn; HitTest then widens it.
                MarkerGlyph visibleMarker = new MarkerGlyph();
                visibleMarker.SetX(ptFinalPoint[0].x);
                visibleMarker.SetY(ptFinalPoint[0].y);
                visibleMarker.SetWidth(10);
                visibleMarker.SetHeight(10);
                visibleMarker.SetMarker(marker);
                _visibleMarkers.Add(visibleMarker);
            }
        }

        private SolidBrush GetCachedBrush(Color color)
        {
            SolidBrush returnValue;

            if (!_brushCache.TryGetValue(color, out returnValue))
            {
                returnValue = new SolidBrush(color);
                _brushCache.Add(color, returnValue);
            }

            return returnValue;
        }

        private Pen GetCachedPen(Color color)
        {
            Pen returnValue;

            if (!_penCache.TryGetValue(color, out returnValue))
            {
                // Pens are 3 pixels wide, and the cache key is colour alone, so every pen of one
                // colour is shared.
                returnValue = new Pen(color, 3);
                _penCache.Add(color, returnValue);
            }

            return returnValue;
        }

        private int NumberOfVisibleLines()
        {
            int top, left, fullyVisibleLines, maxUnits;
            // IVsTextView.GetScrollInfo returns minimum, maximum, visible units and first visible
            // unit, in that order. The value returned here is therefore the first visible
            // horizontal unit, and HandlePaint draws only while the view is scrolled fully left.
            TextView.GetScrollInfo((int) SB.SB_HORZ, out top, out left, out fullyVisibleLines, out maxUnits);

            return maxUnits;
        }

        private int GetLastVisibleRow()
        {
            int top, left, firstFullyVisibleLine, lastFullyVisibleLine;
            TextView.GetScrollInfo((int) SB.SB_VERT, out top, out left, out firstFullyVisibleLine, out lastFullyVisibleLine);

            IVsLayeredTextView layeredTextView = TextView as IVsLayeredTextView;

            int calculatedLastVisibleLine = firstFullyVisibleLine + lastFullyVisibleLine;

            // Each failing step below falls back to the unlayered sum.
            if (layeredTextView == null)
                return calculatedLastVisibleLine;

            IVsTextLayer topLayer;
            if (layeredTextView.GetTopmostLayer(out topLayer) != VSConstants.S_OK || topLayer == null)
                return calculatedLastVisibleLine;

            int lastLocalLine, lastDirtyLocalLine;
            if (topLayer.GetLastLineIndex(out lastLocalLine, out lastDirtyLocalLine) != VSConstants.S_OK)
                return calculatedLastVisibleLine;

            // Clamps the layer's last line to the calculated line, keeping whichever is smaller.
            if (calculatedLastVisibleLine < lastLocalLine)
                lastLocalLine = firstFullyVisibleLine + lastFullyVisibleLine;

            int visibleLastLine;
            // Maps the local line of the topmost layer to a line in the base buffer, so the bound
            // matches Markers indices.
            if (topLayer.LocalLineIndexToBase(lastLocalLine, 0, out visibleLastLine, out lastDirtyLocalLine) != VSConstants.S_OK)
                return calculatedLastVisibleLine;

            return visibleLastLine;
        }
    }
}
