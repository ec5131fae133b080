/*
 * Builds a locked toolbar tray holding a single toolbar with a pin toggle button, and reports
 * accepted pin changes through the PinStatusChanged callback. Both toggle handlers share one
 * timestamp and one remembered state. A toggle within 300 ms of the last accepted one is reverted
 * to that remembered state instead of being reported. The toolbar's overflow area is hidden once,
 * on its first size change, and Adjust lets the host force a layout pass before reading sizes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using nCrunch.Core;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiToolBarTray : ToolBarTray
    {
        /// <summary>
        /// The only item on Bar, exposed through PinButton, whose Checked and Unchecked events feed
        /// the shared debounce logic.
        /// </summary>
        private readonly ToggleButton _pinButton;
        /// <summary>
        /// Checked state captured at the last accepted toggle; rejected toggles are reset to this
        /// value.
        /// </summary>
        private bool _lastPinButtonIsChecked;

        /// <summary>
        /// Public field set by the owner; called with true on an accepted check and false on an
        /// accepted uncheck, never for reverted toggles.
        /// </summary>
        public Action<bool> PinStatusChanged;

        /// <summary>
        /// Window in milliseconds after an accepted toggle during which further toggles are
        /// reverted.
        /// </summary>
        private const int _toggleButtonBufferTime = 300;
        /// <summary>
        /// Starting at MinValue puts the first toggle outside the window, so it is always accepted.
        /// </summary>
        private DateTime _lastPinStatusChanged = DateTime.MinValue;

        public RdiToolBarTray( RdiRenderingSystem renderingSystem )
        {
            Margin          = new Thickness( 12,0,0,0 );
            IsLocked        = true;
            Background      = new SolidColorBrush(renderingSystem.BackgroundColor.ToWpfColor());

            Bar = new ToolBar();

            ToolBars.Add( Bar );
            
            Bar.Background  = new SolidColorBrush(renderingSystem.BackgroundColor.ToWpfColor());

            _pinButton = new ToggleButton();

            var content = new Image{ Source = RdiResources.Pin, Width = 16, Height = 16 };

            _pinButton.Content = content;

            // Lays the button out against the pin image size up front so it has a DesiredSize
            // before the toolbar hosts it.
            _pinButton.Measure(new Size( RdiResources.Pin.Width, RdiResources.Pin.Height ));
            _pinButton.Arrange(new Rect( _pinButton.DesiredSize ));

            _pinButton.Checked      += PinButton_Checked;
            _pinButton.Unchecked    += PinButton_Unchecked;

            // The tooltip hooks the button's mouse enter and leave itself; its text can be changed
            // later through RdiToolTip.
            RdiToolTip = new RdiToolTip( _pinButton, renderingSystem ) { ToolTip = "Pin this popup to the editor" };

            Bar.Items.Add( _pinButton );

            // Hiding the overflow needs the toolbar template applied, so it waits for the first
            // size change.
            Bar.SizeChanged += Bar_SizeChanged;
        }

        public Size ItemSize
        {
            // Reports the raw pin image size, which does not include the button's chrome or the
            // tray margin.
            get { return new Size( RdiResources.Pin.Width , RdiResources.Pin.Height ); }
        }

        /// <summary>
        /// With no size, measures against double.MaxValue on both axes so the tray takes its
        /// natural size; arranges at DesiredSize and calls UpdateLayout so actual sizes are current
        /// when this returns.
        /// </summary>
        public void Adjust( Size? size = null )
        {
            if ( !size.HasValue )
            {
                this.Measure(new Size(double.MaxValue, double.MaxValue));
            }
            else
            {
                this.Measure( size.Value );
            }

            this.Arrange(new Rect( this.DesiredSize ));            

            UpdateLayout();
        }

        public ToolBar Bar { get; }

        private void Bar_SizeChanged( object sender, EventArgs e )
        {
            var toolBar = (ToolBar) sender;

            // Hide the overflow - There's no intuitive way to adjust RDI popup's width to include this button,
            //                     and we want Pin to be clearly visible
            var overflowGrid = toolBar.Template.FindName("OverflowGrid",toolBar) as FrameworkElement;
            if ( overflowGrid != null )
            {
                overflowGrid.Visibility = Visibility.Collapsed;
            }

            // Unsubscribing makes the overflow hiding run only on the first size change.
            toolBar.SizeChanged -= Bar_SizeChanged;
        }

        private void PinButton_Checked( object sender, RoutedEventArgs e )
        {
            // Example: a check is accepted at t=0, and a click at t=200 ms unchecks; the Unchecked
            // handler resets IsChecked to true. That reset raises Checked, still inside the
            // window, which sets true again with no change, so no event follows and the callback
            // is not called.
            if (DateTime.Now - _lastPinStatusChanged < TimeSpan.FromMilliseconds( _toggleButtonBufferTime ) )
            {
                _pinButton.IsChecked = _lastPinButtonIsChecked;
            }
            else
            {
                _lastPinStatusChanged = DateTime.Now;
                // Stored after the toggle has applied, so it holds the new state (true here).
                _lastPinButtonIsChecked = _pinButton.IsChecked.GetValueOrDefault();

                PinStatusChanged( true );
            }
        }

        private void PinButton_Unchecked( object sender, RoutedEventArgs e )
        {
            if ( DateTime.Now - _lastPinStatusChanged < TimeSpan.FromMilliseconds( _toggleButtonBufferTime ) )
            {
                _pinButton.IsChecked = _lastPinButtonIsChecked;
            }
            else
            {
                _lastPinStatusChanged = DateTime.Now;
                _lastPinButtonIsChecked = _pinButton.IsChecked.GetValueOrDefault();

                PinStatusChanged( false );
            }
        }

        public ToggleButton PinButton => _pinButton;

        public RdiToolTip RdiToolTip { get; }
    }
}
