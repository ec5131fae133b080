/*
 * Form that shows coverage tooltip content next to the mouse cursor without activating the window.
 * ShowToolTip records the target marker and places the window 20 scaled units right of the cursor
 * and 15 below it. If the window would pass a margin above the working area's bottom, ShowToolTip
 * pulls it up, then shows it without activation. The Move handler snaps the window back to the
 * stored position while a marker is set. Subclasses supply the tooltip type, colour binding and
 * line details.
 */
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    public class ToolTipWindow : Form
    {
        private IUIScaling _uiScaling;
        private int _left;
        private int _top;
        private int _height;
        private int _width;

        public ToolTipWindow()
        {
            // While a target is set, any move away from the computed position is undone; before
            // the first ShowToolTip call, the form moves freely.
            Move += (sender, args) =>
            {
                if (TargetMarker == null)
                    return;
                
                    Top = _top;
                    Left = _left;
                
            };
        }

        public virtual MarkerToolTipType ToolTipType => MarkerToolTipType.Function;

        /// <summary>
        /// Each access creates a new Graphics object.
        /// </summary>
        protected System.Drawing.Graphics Graphics => CreateGraphics();

        /// <summary>
        /// The scaling service is resolved on first use and then cached.
        /// </summary>
        protected IUIScaling UIScaling
        {
            get
            {
                if (_uiScaling == null)
                    _uiScaling = ServiceLocator.Get<IUIScaling>();

                return _uiScaling;
            }
        }

        public object TargetMarker { get; private set; }

        public void ShowToolTip(object targetMarker)
        {
            TargetMarker = targetMarker;

            var scalingFactor = UIScaling.GetScalingFactor(this);

            // Worked example: cursor at (1000, 900), scale 1.25, height 100, working area bottom
            // 1040. Left becomes 1025 and the target top is 918.75. Its bottom, 1018.75, exceeds
            // the maximum of 1015, so the top becomes 915.
            _left = (int)(Cursor.Position.X + (20 * scalingFactor));
            Left = _left;

            var targetTop = Cursor.Position.Y + (15 * scalingFactor);
            var finalTargetTop = targetTop + Height;
            var maxTop = Screen.GetWorkingArea(Cursor.Position).Bottom - (20 * scalingFactor);

            if (finalTargetTop > maxTop)
                targetTop = maxTop - Height;

            // The position is stored so that the Move handler can restore it.
            _top = (int)targetTop;
            Top = _top;

            if (!Visible)
            {
                // The size is captured before the first show. If showing changed it, the size is
                // restored and the window is hidden and shown again.
                _height = Height;
                _width = Width;

                Win32.ShowWindowWithoutActivation(Handle);

                if (Height != _height || Width != _width)
                {
                    Height = _height;
                    Width = _width;

                    Hide();
                    Win32.ShowWindowWithoutActivation(Handle);
                }
            }


            // The position is reapplied without activation, also when the window is already
            // visible.
            Win32.SetWindowPositionWithoutActivation(this);

            // The first Panel child, if any, is resized to cover the whole form.
            var panel1 = Controls.OfType<Panel>().FirstOrDefault();
            if (panel1 != null)
            {
                panel1.Height = Height;
                panel1.Width = Width;
            }

        }

        public void CloseToolTip()
        {
            // Because the form is disposed after closing, this instance cannot be shown again.
            Close();
            Dispose();
        }

        public virtual void BindToColors()
        {
        }

        /// <summary>
        /// Hook for subclasses; the base implementation does nothing.
        /// </summary>
        public virtual void ApplyLineDetails(MarkerToolTipSpecification markerToolTipSpecification)
        {
        }
    }
}
