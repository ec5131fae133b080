/*
 * Draws a small button that jumps to the frame called from its line. When constructed with an
 * error message, it draws a cross instead, with the error as its tooltip. The target frame is
 * supplied later through SetCallTargetFrame, which also makes the button visible. A click passes
 * that frame to the callback given at construction.
 */
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.VSAddIn.WpfUI;
using Microsoft.VisualStudio.Text.Formatting;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace nCrunch.VSAddIn.Shared.WpfUI.Rdi
{
    public class RdiForwardNavigationButton : Image, IRdiRenderableElement
    {
        private RdiScopeFrameIdentifier _callTargetFrame;
        private Action<RdiScopeFrameIdentifier> _onClick;

        public RdiForwardNavigationButton(Action<RdiScopeFrameIdentifier> onClick, int lineIndex, double left, double width, double height, LightweightColor color, string errorMessage)
        {
            _onClick = onClick;
            LineIndex = lineIndex;
            // A null or empty error message means navigation is offered, shown with an arrow image
            // and a hand cursor. Otherwise a cross image and the plain arrow cursor are used.
            if (errorMessage.IsEmptyOrNull())
            {
                ToolTip = "Go to called frame";
                Source = RdiOverlayDrawings.GetNavigateToFrameArrow(color, width, height);
                Cursor = Cursors.Hand;
            }
            else
            {
                ToolTip = errorMessage;
                Source = RdiOverlayDrawings.GetNavigateToFrameCross(color, width, height);
                Cursor = Cursors.Arrow;
            }

            Left = left;
            Width = width;
            Height = height;
        }

        public void SetCallTargetFrame(RdiScopeFrameIdentifier callTargetFrame)
        {
            _callTargetFrame = callTargetFrame;
            Visibility = Visibility.Visible;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            e.Handled = true;

            // Until a call target frame has been set, the click is swallowed without invoking the
            // callback.
            if (_callTargetFrame.IsNull())
                return;

            _onClick(_callTargetFrame);
        }

        public int LineIndex { get; private set; }

        public double Left { get; private set; }

        public IWpfTextViewLine TextViewLine { get; set; }

        public bool VisibleByDefault
        {
            get { return true; }
        }

        public void Hide()
        {
            Visibility = Visibility.Hidden;
        }
    }
}
