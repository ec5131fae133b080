/*
 * Overlays a small centred panel on a host control, with a gear image and a "Synchronising: x/y
 * projects" label, while project synchronisation runs. Synchronisation events set a shared flag
 * and recompute the layout, and host resizes recompute it too; one positioning method then decides
 * whether the panel is shown. The panel is hidden whenever synchronisation is not in progress or
 * the host is too small to fit it with margins.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Core.Configuration;
using nCrunch.Core.LightweightColor;
using nCrunch.VSAddIn.Synchronisation;

namespace nCrunch.VSAddIn.UI
{
    public class LoadingProjectsJellybean
    {
        /// <summary>
        /// When the parent is a tree list whose empty-area background is white, painting returns
        /// early, so neither the gray outline nor the base painting is drawn.
        /// </summary>
        private sealed class JellybeanPanel : Panel
        {
            protected override void OnPaint(PaintEventArgs e)
            {
                var treeList = Parent as DevExpress.XtraTreeList.TreeList;

                if (treeList != null && treeList.Appearance.Empty.BackColor.ToArgb() == Color.White.ToArgb())
                    return;

                e.Graphics.DrawRectangle(Pens.Gray, e.ClipRectangle.Left, e.ClipRectangle.Top, e.ClipRectangle.Width - 1, e.ClipRectangle.Height - 1);
                
                base.OnPaint(e);
            }
        }

        private readonly JellybeanPanel _nag;
        private readonly Label _label;
        private readonly Control _hostControl;
        private readonly PictureBox _image;
        /// <summary>
        /// Set by the progress event and cleared by the completion event; the positioning method
        /// reads it first and hides the panel whenever it is false.
        /// </summary>
        private bool _synchronisationInProgress;

        public LoadingProjectsJellybean(Control hostControl)
        {
            _hostControl = hostControl;

            _label = new Label
                     {
                         BackColor = Color.White,
                         ForeColor = Color.Black,
                         Width = 250, 
                         TextAlign = ContentAlignment.MiddleCenter,
                         
                     };

            _image = new PictureBox
                     {
                         Image = Resources.Graphics.ProcessingGear,
                         Width = 50,
                         Height = 50
                     };

            _nag = new JellybeanPanel
                   {
                       BackColor = Color.White,
                       BorderStyle = BorderStyle.FixedSingle,
                       Width = 260,
                       Height = 100,
                       Visible = false
                   };

            _nag.Controls.Add(_label);
            _nag.Controls.Add(_image);

            _label.Parent = _nag;
            _image.Parent = _nag;

            // Resize must be hooked and the panel added to the host before the initial layout
            // call, which hides the panel because the flag starts false.
            _hostControl.Resize += OnHostControlResized;

            _hostControl.Controls.Add(_nag);
            _nag.Parent = _hostControl;

            OnHostControlResized(_hostControl, null);

            // Every progress event updates the label text before the layout is recomputed, so the
            // counts are current whenever the panel is shown.
            EventRouter.SubscribeTo<SynchronisationEvents.SynchronisationInProgressEvent>(a =>
            {
                _label.Text = string.Format("Synchronising: {0}/{1} projects", a.ProjectIndexUnderSynchronisation, a.TotalProjects);
                _synchronisationInProgress = true;
                UpdateSynchronisingIndicatorPosition();
            });

            EventRouter.SubscribeTo<SynchronisationEvents.SynchronisationCompletedEvent>(a =>
            {
                _synchronisationInProgress = false;
                UpdateSynchronisingIndicatorPosition();
            });
        }
        
        private void HideSynchronisingIndicator()
        {
            _nag.Visible = false;
        }

        private void OnHostControlResized(object sender, EventArgs e)
        {
            UpdateSynchronisingIndicatorPosition();
        }

        /// <summary>
        /// Centres the panel in the host, puts the label 10 pixels above the panel's bottom edge
        /// and the image 10 pixels above the label. Example: a 400x300 host gives the 260x100 panel
        /// Top 150-50=100 and Left 200-130=70.
        /// </summary>
        private void UpdateSynchronisingIndicatorPosition()
        {
            if (!_synchronisationInProgress)
            {
                HideSynchronisingIndicator();
                return;
            }

            _nag.Top = _hostControl.Height/2 - _nag.Height/2;
            _nag.Left = _hostControl.Width/2 - _nag.Width/2;
            _label.Top = _nag.Height - _label.Height - 10;
            _label.Left = _nag.Width/2 - _label.Width/2;
            _image.Top = _label.Top - _image.Height - 10;
            _image.Left = _nag.Width/2 - _image.Width/2;

            // Hides the panel unless it leaves 20 pixels at the top, 10 at the left and 12 at the
            // right and bottom. Example: a host 280 wide gives Left 10, and 10+260+12=282 > 280,
            // so the panel is hidden.
            if (_nag.Top < 20 || _nag.Top + _nag.Height + 12 > _hostControl.Height || _nag.Left < 10 || _nag.Left + _nag.Width + 12 > _hostControl.Width)
            {
                HideSynchronisingIndicator();
                return;
            }

            // The border is chosen only when the panel goes from hidden to shown, so progress
            // events that arrive while it is visible do not reread the configuration.
            if (!_nag.Visible)
                ShowSynchronisingIndicator();
        }

        private void ShowSynchronisingIndicator()
        {
            // A white tool-window background removes the panel border; any other colour uses a
            // single fixed border.
            bool lightTheme = ServiceLocator.Get<ICrunchConfig>().ToolWindowBackgroundColor == Colors.White.ToArgb();

            if (lightTheme)
                _nag.BorderStyle = BorderStyle.None;
            else
                _nag.BorderStyle = BorderStyle.FixedSingle;
            
            _nag.Visible = true;
        }
    }
}
