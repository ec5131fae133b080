/*
 * A locked tool bar tray holding a single pin toggle button for an RDI popup, painted in the
 * rendering system's background color. Accepted pin changes are reported through PinStatusChanged.
 * A toggle that comes within 300 ms of the last accepted one is reverted to the last accepted
 * state instead. On its first size change, the bar's overflow grid is collapsed. Adjust lets the
 * owner measure and lay out the tray on demand.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using nCrunch.Common;
using nCrunch.VSAddIn.WpfUI.Rdi;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiToolBarTray : ToolBarTray
    {
        private readonly ToggleButton _pinButton;
        /// <summary>
        /// Debounce window in milliseconds shared by both toggle handlers.
        /// </summary>
        private const int _toggleButtonBufferTime = 300;

        /// <summary>
        /// MinValue makes the first toggle fall far outside the debounce window, so it is accepted.
        /// </summary>
        private DateTime _lastPinStatusChanged = DateTime.MinValue;
        private bool _lastPinButtonIsChecked = false;

        /// <summary>
        /// Called with true on pin and false on unpin. It is invoked directly, so a handler must be
        /// assigned before the first accepted toggle.
        /// </summary>
        public Action<bool> PinStatusChanged;

        public RdiToolBarTray(RdiRenderingSystem renderingSystem)
        {
            Margin = new Thickness(12, 0, 0, 0);

            IsLocked = true;
            Background = new SolidColorBrush(renderingSystem.BackgroundColor.ToWpfColor());

            Bar = new ToolBar();
            ToolBars.Add(Bar);
            Bar.Background = new SolidColorBrush(renderingSystem.BackgroundColor.ToWpfColor());
            _pinButton = new ToggleButton();
            var pinImage = new Image();
            pinImage.Source = RdiResources.Pin;
            pinImage.Width = pinImage.Height = 16;
            _pinButton.Content = pinImage;
            // Measures and arranges the button at the pin image size so it has a DesiredSize
            // before the tray itself is laid out.
            _pinButton.Measure(new Size(RdiResources.Pin.Width, RdiResources.Pin.Height));
            _pinButton.Arrange(new Rect(_pinButton.DesiredSize));
            _pinButton.Checked += PinButton_Checked;
            _pinButton.Unchecked += PinButton_Unchecked;
            RdiToolTip = new RdiToolTip(_pinButton, renderingSystem){ToolTip = "Pin this popup to the editor"};
            Bar.Items.Add(_pinButton);

            Bar.SizeChanged += Bar_SizeChanged;
        }

        public Size ItemSize => new Size(RdiResources.Pin.Width, RdiResources.Pin.Height);

        /// <summary>
        /// With no size given, the tray is measured against unbounded space and so takes its
        /// natural size; it is then arranged at that desired size and layout is forced.
        /// </summary>
        public void Adjust(Size? size = null)
        {
            if (!size.HasValue)
                Measure(new Size(double.MaxValue, double.MaxValue));
            else
                Measure(size.Value);

            Arrange(new Rect(DesiredSize));
            UpdateLayout();
        }

        public ToolBar Bar { get; }

        /// <summary>
        /// Collapses the template's "OverflowGrid" part so no overflow area shows. The handler
        /// unsubscribes after its first call, so it runs once.
        /// </summary>
        private void Bar_SizeChanged(object sender, EventArgs e)
        {
            var bar = ((ToolBar)sender);

            if (bar.Template.FindName("OverflowGrid", bar) is FrameworkElement overflowGrid)
            {
                overflowGrid.Visibility = Visibility.Collapsed;
            }

            bar.SizeChanged -= Bar_SizeChanged;
        }

        private void PinButton_Checked(object sender, RoutedEventArgs e)
        {
            // Resetting IsChecked raises the opposite event, which also falls inside the window.
            // Example: checking 100 ms after an accepted unpin sets IsChecked back to false;
            // Unchecked then fires, sets false again and returns, so the delegate is not called.
            if (DateTime.Now - _lastPinStatusChanged < TimeSpan.FromMilliseconds(_toggleButtonBufferTime))
            {
                _pinButton.IsChecked = _lastPinButtonIsChecked;
                return;
            }

            _lastPinStatusChanged = DateTime.Now;
            _lastPinButtonIsChecked = _pinButton.IsChecked.GetValueOrDefault();

            PinStatusChanged(true);
        }

        private void PinButton_Unchecked(object sender, RoutedEventArgs e)
        {
            if (DateTime.Now - _lastPinStatusChanged < TimeSpan.FromMilliseconds(_toggleButtonBufferTime))
            {
                _pinButton.IsChecked = _lastPinButtonIsChecked;
                return;
            }

            _lastPinStatusChanged = DateTime.Now;
            _lastPinButtonIsChecked = _pinButton.IsChecked.GetValueOrDefault();

            PinStatusChanged(false);
        }

        public ToggleButton PinButton => _pinButton;

        public RdiToolTip RdiToolTip { get; }
    }
}
