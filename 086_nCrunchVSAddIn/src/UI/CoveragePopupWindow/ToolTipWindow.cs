/*
 * A base form for tooltips that follow the cursor. ShowToolTip records the target marker and shows
 * the window without taking focus. It places the window right of and below the cursor, keeps its
 * bottom off the working area's lower edge, and stretches the first panel to fill it. Subclasses
 * supply the tooltip type and may override the colour and line-detail hooks. HideToolTip closes
 * and disposes the form, so a hidden instance is not shown again.
 */
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Model;
using nCrunch.Client.Cache;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Client;
using System.Drawing;
using nCrunch.Client.Model.CodeCoverage.UI;
using System.Drawing.Text;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using nCrunch.Core;
using NCrunch.VSAddIn.UI;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    public abstract class ToolTipWindow : Form
    {
        private IUIScaling _uiScaling;
        private object _targetMarker; 

        public abstract MarkerToolTipSpecification.MarkerToolTipType ToolTipType();

        /// <summary>
        /// Each access creates a new Graphics object rather than returning a cached one.
        /// </summary>
        protected Graphics Graphics
        {
            get { return CreateGraphics(); }
        }

        protected IUIScaling UIScaling
        {
            get 
            {
                if (_uiScaling == null)
                    _uiScaling = ServiceLocator.Get<IUIScaling>();
               return _uiScaling; 
            }
        }

        public object TargetMarker
        {
            get { return _targetMarker; }
        }

        private void setTargetMarker(object targetMarker)
        {
            _targetMarker = targetMarker;
        }

        public void ShowToolTip(object targetMarker)
        {
            setTargetMarker(targetMarker);
            // If showing the window changes its size, the previous size is restored and the window
            // is shown again, so the size set before the first show is kept.
            if (!Visible)
            {
                var heightBefore = Height;
                var widthBefore = Width;
                Win32.ShowWindowWithoutActivation(Handle);
                if (Height != heightBefore || Width != widthBefore)
                {
                    Height = heightBefore;
                    Width = widthBefore;
                    Hide();
                    Win32.ShowWindowWithoutActivation(Handle);
                }
            }

            var scalingFactor = UIScaling.GetScalingFactor(this);

            Left = (int)(Cursor.Position.X + 20 * scalingFactor);

            // The window sits 15 scaled pixels below the cursor and is pulled up if its bottom
            // would pass 20 scaled pixels above the working area's bottom. With scaling 1.5,
            // cursor Y 1000, height 200 and working area bottom 1080, top is 1022.5, the allowed
            // bottom is 1050, so top becomes 850.
            double top = Cursor.Position.Y + 15*scalingFactor;
            var bottom = top + Height;
            var allowedHeight = Screen.GetWorkingArea(Cursor.Position).Bottom - 20*scalingFactor;

            if (bottom > allowedHeight)
                top = allowedHeight - Height;
            Top = (int)top;

            Win32.SetWindowPositionWithoutActivation(this);

            // Only the first Panel found among the direct child controls is resized to match the
            // window.
            var panel = Controls.OfType<Panel>().FirstOrDefault();
            if (panel != null)
            {
                panel.Height = Height;
                panel.Width = Width;
            }
        }

        public void HideToolTip()
        {
            Close();
            Dispose();
        }

        public virtual void BindToColors()
        {
        }

        public virtual void ApplyLineDetails(MarkerToolTipSpecification markerToolTipSpecification)
        {
        }
    }
}
