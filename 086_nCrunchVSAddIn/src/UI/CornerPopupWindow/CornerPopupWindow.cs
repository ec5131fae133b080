/*
 * Shows a borderless, non-activating WinForms popup drawn as a bubble with a pointer near its
 * bottom-right. The popup sits just above the status icon, or else near the bottom-right of the
 * IDE main window. ShowWindow repaints the background shape and recolours child controls from the
 * ColorCoordinator's current colours, then positions the form and shows it with the main window as
 * owner. Layouts add controls through AddControl and size the form through SetDimensions. The form
 * repositions on main-window resize/move events and repaints on UI colour changes. Pixel offsets
 * are scaled by the factor reported for the main window handle.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.VSAddIn.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
    public class CornerPopupWindow : Form, ICornerPopupWindow
    {
        private IUIScaling uiScaling_field;
        public IUIScaling UiScaling => uiScaling_field ??= ServiceLocator.Get<IUIScaling>();

        private IntPtr mainWindowHandle_field = IntPtr.Zero;
        /// <summary>
        /// Zero means the handle has not been fetched yet. A non-zero result is cached, while a
        /// zero result is fetched again on the next access.
        /// </summary>
        public IntPtr MainWindowHandle => mainWindowHandle_field != IntPtr.Zero ? mainWindowHandle_field : mainWindowHandle_field = ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle();

        /// <summary>
        /// Pure green is the TransparencyKey, so pixels painted in it become see-through and only
        /// the bubble polygon remains visible.
        /// </summary>
        private readonly Color transparentColor = Color.FromArgb(0, 255, 0);
        private System.ComponentModel.IContainer components;
        private Label popup_label;

        public CornerPopupWindow()
        {
            InitializeComponent();

            TransparencyKey = transparentColor;
   
            EventRouter.SubscribeTo<MainWindowResizeMoveEvent>(HandleMainWindowResizeMove);
            EventRouter.SubscribeTo<UIColorsChangedEvent>(ApplyPalette);
        }
        
        public void AddControl(Control control)
        {
            Controls.Add(control);
        }

        public void AddLinkLabel(LinkLabel linkLabel) => AddControl(linkLabel);

        public void AddLabel(Label label) => AddControl(label);

        public void RemoveControl(Control control) => Controls.Remove(control);
        
        public void ClearLinkLabels()
        {
            // The controls are copied to an array first so that removal does not disturb the
            // enumeration. Only LinkLabels are removed, and plain labels, including popup_label,
            // stay.
            foreach(var link in Controls.Cast<Control>().ToArray())
                if (link is LinkLabel)
                    Controls.Remove(link);
        }

        /// <summary>
        /// Layouts use the designer label's size and location as the template for placing the
        /// labels they add.
        /// </summary>
        public Size LabelSize => popup_label.Size;

        public Point LabelLocation => popup_label.Location;
        
        private void ApplyPalette()
        {
            var colorEngine = ServiceLocator.Get<ColorCoordinator>();
            var palette = new Palette(colorEngine.CurrentForegroundColor, colorEngine.CurrentBackgroundColor);
      
            ApplyPalette(palette);
            // Repaints the background shape, then recolours the child controls. The
            // colours-changed event also reaches this method.
            ApplyPalette(palette, colorEngine);
        }

        private void HandleMainWindowResizeMove(MainWindowResizeMoveEvent obj)
        {
            ApplyWindowPositioningWhenOpen();
        }

        private void ApplyPalette(Palette palette)
        {
            var width = Width;
            var height = Height;

            // The bitmap matches the form's current size, so a later size change keeps the shape
            // drawn for the old size until a palette is applied again.
            var points_bitmap = new Bitmap(width, height);
        
            int spaceToBeatForBottom = ToPixels(12);
            int spaceToBeatForSide = ToPixels(1);
            int widthOfPointer = ToPixels(16);
            int cornerDepth = ToPixels(2);
            
            var transparentBrush = new SolidBrush(transparentColor);

            using (Graphics g = Graphics.FromImage(points_bitmap))
            {
                g.FillRectangle(transparentBrush, new Rectangle(0, 0, width, height));

                // At a scaling factor of 1.0 on a 149x87 form, the bubble's bottom is at y=75 and
                // its right edge at x=148. The pointer spans x=130 to x=146 with its tip at (138,
                // 87), so the 12-pixel strip below the bubble is transparent except for the
                // pointer.
                var lowestPositionWithoutMissingBottomSpacer = height - spaceToBeatForBottom;
                var furthestPositionWithoutCuttingOffSide = width - spaceToBeatForSide;

                var farLeft = new Point(0, 0);
                var lowerLeft = new Point(0, lowestPositionWithoutMissingBottomSpacer);
                var lowerBeforePointer = new Point(furthestPositionWithoutCuttingOffSide - widthOfPointer - cornerDepth, lowestPositionWithoutMissingBottomSpacer);
                var bottomPoint = new Point(lowerBeforePointer.X + widthOfPointer / 2, height);
                var lowerAfterPointer = new Point(furthestPositionWithoutCuttingOffSide - cornerDepth, lowestPositionWithoutMissingBottomSpacer);
                var lowerRight = new Point(furthestPositionWithoutCuttingOffSide, lowestPositionWithoutMissingBottomSpacer);
                var upperRight = new Point(furthestPositionWithoutCuttingOffSide, 0);

                // The points go from the top-left down the left side, along the bottom through the
                // pointer, and up the right side. The polygon closes itself along the top edge.
                Point[] curvePoints =
                {
                    farLeft,
                    lowerLeft,
                    lowerBeforePointer,
                    bottomPoint,
                    lowerAfterPointer,
                    lowerRight,
                    upperRight,
                };

                g.FillPolygon(palette.BackroundBrush, curvePoints);
                g.DrawPolygon(palette.ForegroundPen, curvePoints);

                g.Flush();
            }  

            BackgroundImage = points_bitmap;
        }


        /// <summary>
        /// The result is truncated toward zero; for example, 12 at a factor of 1.25 gives 15.
        /// </summary>
        private int ToPixels(int input) => (int)(input * ScalingFactor);

        /// <summary>
        /// Recomputed on every access rather than stored.
        /// </summary>
        public double ScalingFactor => UiScaling.GetScalingFactor(MainWindowHandle);

        public void ShowWindow(CornerPopupLayout layout)
        {
            var colorEngine = ServiceLocator.Get<ColorCoordinator>();
            var palette = new Palette(colorEngine.CurrentForegroundColor, colorEngine.CurrentBackgroundColor);
      
            ApplyPalette(palette);
            ApplyPalette(palette, colorEngine);
            // Positioning reads Width and Height, so it places the form at its current size.
            ApplyWindowPositioningWhenOpen();

            try
            {
                if (!Visible)
                    Show(new Win32.NativeHandle(MainWindowHandle));
            
                BringToFront();
                Win32.SetFocus(MainWindowHandle);
            }
            catch (Win32Exception)
            {
                Show();                  
            }
        }

        private void ApplyPalette(Palette palette, ColorCoordinator colorEngine)
        {
            foreach (Control control in Controls)
            {
                control.BackColor = palette.BackgroundColor;
                control.ForeColor = palette.ForegroundColor;

                if (!(control is LinkLabel link))
                    continue;

                // The link colour is derived from the current foreground colour by tinting it with
                // blue at 25.
                link.LinkColor = Color.FromArgb(colorEngine.CurrentForegroundColor.Tint(LightweightColor.Colors.Blue, 25).ToArgb());
            }
        }

        private void ApplyWindowPositioningWhenOpen()
        {

            // When the WPF integrator is registered, the popup's bottom-right sits 1 scaled pixel
            // left of and 2 above the status icon. For example, an icon at (1900, 1040) with a
            // 149x87 form at scale 1 gives Left 1750 and Top 951.
            if (ServiceLocator.Instance.Contains<IVsWpfUIIntegrator>())
            {
                var position = ServiceLocator.Get<IVsWpfUIIntegrator>().GetPositionOfStatusIcon();

                Left = (int) (position.X - Width - ToPixels(1));
                Top = (int) (position.Y - Height - ToPixels(2));
                return;
            }

            // Otherwise the popup falls back to fixed, unscaled offsets of 25 and 35 pixels from
            // the main window's bottom-right corner.
            var mainWindowHandle = MainWindowHandle;
            Win32.RECT windowRectangle = new Win32.RECT();

            Win32.GetWindowRect(mainWindowHandle, ref windowRectangle);

            Left = windowRectangle.Right - Width - 25;
            Top = windowRectangle.Bottom - Height - 35;
        }
        
        public string Content
        {
            get => popup_label.Text;
            set => popup_label.Text = value;
        }

        public void HideWindow()
        {
            // The hidden event is published on every call, even when the form is already hidden.
            EventRouter.Publish(new CornerPopupHiddenEvent());
            Hide();
        }

        protected override bool ShowWithoutActivation => true;

        public bool IsVisible => Visible;

        public void SetDimensions(int width, int height)
        {
            Width = (int) (width * ScalingFactor);
            Height = (int) (height * ScalingFactor);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The designer label is anchored on all four sides so it stretches with the form. The form
        /// auto-scales by DPI from a 96 DPI base.
        /// </summary>
        private void InitializeComponent()
        {
            popup_label = new Label();
            SuspendLayout();
            // 
            // popup_label
            // 
            popup_label.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            popup_label.Location = new Point(4, 10);
            popup_label.Name = "popup_label";
            popup_label.Padding = new Padding(2);
            popup_label.Size = new Size(140, 54);
            popup_label.TabIndex = 3;
            popup_label.Text = "Suspended";
            popup_label.TextAlign = ContentAlignment.TopCenter;
            // 
            // CornerPopupWindow
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(149, 79);
            Controls.Add(popup_label);
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "CornerPopupWindow";
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Hide;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Coverage Filter Active";
            ResumeLayout(false);
        }

        /// <summary>
        /// Adapts the colours-changed subscription to the parameterless repaint.
        /// </summary>
        private void ApplyPalette(UIColorsChangedEvent obj)
        {
            ApplyPalette();
        }
    }
}
