/*
 * Builds the horizontal toolbar shown for a scope frame in the overlay. From it the user can step
 * between sibling frames, open a frame chooser, go back to the calling frame, reset filters, see a
 * warning and close the overlay. The constructor adds buttons to an internal StackPanel in a fixed
 * order, and the warning image's insert position depends on that order. SetSiblingStatus supplies
 * the frame count and SetPosition the zero-based current index, and the arrows and the "current /
 * count" label are refreshed from these. Cycling and the frame chooser do not change the index
 * themselves; they publish events with a one-based frame number.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.VSAddIn.WpfUI;
using Microsoft.VisualStudio.Text.Formatting;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Label = System.Windows.Controls.Label;

namespace nCrunch.VSAddIn.Shared.WpfUI.Rdi
{
    public class RdiFrameControls : Border, IRdiRenderableElement
    {
        private Label _selectedFrameLabel;
        private Button _leftButton;
        private Button _rightButton;
        /// <summary>
        /// Zero-based index of the shown frame among its siblings; only SetPosition changes it.
        /// </summary>
        private int _currentIndex;
        /// <summary>
        /// Number of sibling frames. It stays zero until SetSiblingStatus is called, which leaves
        /// both cycle arrows disabled.
        /// </summary>
        private int _frameCount;
        private IList<RdiScopeFrame> _siblingFrames;
        private Button _navigateToCallingFrameButton;
        private StackPanel _internalPanel;
        private Image _warningImage;
        private Border _warningImageBorder;
        private readonly LightweightColor _backgroundColor;
        private readonly LightweightColor _foregroundColor;
        private bool _isTopLevelScope;
        private readonly double _height;

        public RdiFrameControls(bool isTopLevelScope, int lineIndex, double height, RdiOverlay overlay, RdiScopeFrame frame)
        {
            LineIndex = lineIndex;
            _height = height;
            _overlay = overlay;
            _isTopLevelScope = isTopLevelScope;
            _frame = frame;

            _backgroundColor = _overlay.UseDarkColor ? LightweightColor.Colors.Black : LightweightColor.Colors.White;
            _foregroundColor = _backgroundColor.Invert();

            Background = new SolidColorBrush(_backgroundColor.ToWpfColor());

            Cursor = Cursors.Arrow;

            var foregroundBrush = new SolidColorBrush(_foregroundColor.ToWpfColor());
            BorderThickness = new Thickness(0.5);
            BorderBrush = foregroundBrush;

            _internalPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            Child = _internalPanel;

            // The order of these calls fixes the panel positions: left arrow at 0, label at 1,
            // right arrow at 2, then the optional calling-frame button at 3. WarningMessage relies
            // on this layout when it inserts the warning image.
            addLeftButton();
            addFrameSelectionLabel(foregroundBrush);
            addRightButton();

            // Only frames that have a caller get the back-navigation button.
            if (_frame.CalledByFrameId != RdiScopeFrameIdentifier.Empty)
                addNavigateToCallingFrameButton();

            // The filter reset button appears only on the top-level scope, and only while at least
            // one filter is active.
            if (_overlay.ActiveFilters.Count > 0 & isTopLevelScope)
                addFilterResetButton();

            // This must run after addLeftButton, because the warning border copies the left
            // button's border and background. The image is created here but is only added to the
            // panel when WarningMessage is set.
            addWarningImage();

            // Only the top-level scope offers to close the whole overlay.
            if (isTopLevelScope)
                addCloseButton();

            // This runs while _frameCount is still zero, so both arrows start grayed out until
            // SetSiblingStatus and SetPosition supply real values.
            updateCycleButtonState();
        }

        private void addRightButton()
        {
            _rightButton = AddButton();
            _rightButton.Click += frameCycleButton_Click;
            // Tag holds the step added to the current index on click; the left button's Tag is -1.
            _rightButton.Tag = 1;
        }

        private void addLeftButton()
        {
            _leftButton = AddButton();
            _leftButton.Click += frameCycleButton_Click;
            _leftButton.Tag = -1;
        }

        private void addFrameSelectionLabel(SolidColorBrush foregroundBrush)
        {
            _selectedFrameLabel = new Label();
            _selectedFrameLabel.Background = Background;
            _selectedFrameLabel.Padding = new Thickness(3, 0, 3, 0);
            _selectedFrameLabel.Foreground = foregroundBrush;
            _selectedFrameLabel.VerticalAlignment = VerticalAlignment.Center;
            _selectedFrameLabel.Cursor = Cursors.Hand;
            _selectedFrameLabel.ToolTip = "Click to choose frame";
            _selectedFrameLabel.MouseLeftButtonDown += selectedFrameLabel_MouseLeftButtonDown;
            _internalPanel.Children.Add(_selectedFrameLabel);
        }

        private void addFilterResetButton()
        {
            var filterResetButton = AddButton();
            filterResetButton.Content = new Image {Source = RdiOverlayDrawings.GetFilterIcon(RdiDataPointMarker.FilterColor)};
            filterResetButton.ToolTip = _overlay.ActiveFilters.Count + " active filter".PluraliseWhere(_overlay.ActiveFilters.Count > 1) + ".  Click to reset";
            filterResetButton.Cursor = Cursors.Hand;
            filterResetButton.Click += filterButton_Click;
        }

        private void addCloseButton()
        {
            var closeButton = AddButton();

            closeButton.Cursor = Cursors.Hand;
            closeButton.ToolTip = "Close RDI overlay";
            closeButton.Content = new Image {Source = RdiOverlayDrawings.GetCross(_foregroundColor)};
            closeButton.Click += CloseButton_Click;
            closeButton.Visibility = Visibility.Visible;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            _overlay.CloseOverlay();
        }

        /// <summary>
        /// Each new button is appended to the end of the internal panel with the control's padding,
        /// colors and the given height. Measuring against unbounded space fills DesiredSize at
        /// once, which ButtonHeight reads from the left button before any layout pass.
        /// </summary>
        public Button AddButton()
        {
            var button = new Button();
            button.Padding = new Thickness(3);
            button.Foreground = new SolidColorBrush(_foregroundColor.ToWpfColor());
            button.Background = Background;
            button.Height = _height;
            // A mouse-over trigger with two setters: one sets the background to this control's own
            // background, the other sets an arrow cursor.
            button.Style = new Style
            {
                Triggers =
                {
                    new Trigger
                    {
                        Property = IsMouseOverProperty,
                        Value = true,
                        Setters =
                        {
                            new Setter
                            {
                                Property = BackgroundProperty,
                                Value = Background
                            },
                            new Setter
                            {
                                Property = CursorProperty,
                                Value = Cursors.Arrow
                            }
                        }
                    }
                }
            };
            _internalPanel.Children.Add(button);
            button.Measure(new Size(double.MaxValue, double.MaxValue));
            return button;
        }

        private void addNavigateToCallingFrameButton()
        {
            // The null check keeps at most one calling-frame button in the panel.
            if (_navigateToCallingFrameButton == null)
            {
                _navigateToCallingFrameButton = AddButton();
                _navigateToCallingFrameButton.Content = new Image { Source = RdiOverlayDrawings.GetBackwardNavigationArrow(_foregroundColor) };
                _navigateToCallingFrameButton.ToolTip = "Go to calling frame";
                _navigateToCallingFrameButton.Click += navigateToCallingFrameButton_Click;
                _navigateToCallingFrameButton.Cursor = Cursors.Hand;
                _navigateToCallingFrameButton.Visibility = Visibility.Visible;
            }
        }

        private void navigateToCallingFrameButton_Click(object sender, RoutedEventArgs e)
        {
            _overlay.NavigateToScopeFrame(_frame.CalledByFrameId);
        }

        /// <summary>
        /// Takes this control's top-left corner in screen pixels and converts it into
        /// device-independent units through the composition target. This needs the control to be
        /// connected to a presentation source.
        /// </summary>
        private Point getFrameControlsPositionOnScreen()
        {
            var relativeLocation = this.PointToScreen(new Point(0, 0));
            var source = PresentationSource.FromVisual(this);

            return source.CompositionTarget.TransformFromDevice.Transform(relativeLocation);
        }

        /// <summary>
        /// Publishes a popup request with the document path, the scope's durable id, the one-based
        /// current frame number and the frame count.
        /// </summary>
        private void selectedFrameLabel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var selectWindow = new RdiFrameSelectionPopupRequestedEvent(
                WpfExtensions.GetLocationOnScreen(this).ToWinformsPoint(),
                this.GetParentWindowHandle(),
                new RdiFrameSelectionPopupInfo(_overlay.DocumentFilePath, _frame.Scope.DurableId, _currentIndex + 1, _frameCount));

            EventRouter.Publish(selectWindow);
        }

        private void addWarningImage()
        {
            _warningImageBorder = new Border();
            _warningImage = new Image();
            _warningImage.Source = RdiOverlayDrawings.GetWarningIcon();
            _warningImage.MouseEnter += warningImage_MouseEnter;
            _warningImage.MouseLeave += warningImage_MouseLeave;
            _warningImageBorder.BorderThickness = _leftButton.BorderThickness;
            _warningImageBorder.BorderBrush = _leftButton.BorderBrush;
            _warningImageBorder.Background = _leftButton.Background;
            _warningImageBorder.Width = _warningImageBorder.Height = _height;
            _warningImageBorder.Child = _warningImage;

            _warningImage.Visibility = Visibility.Visible;
            _warningImageBorder.Visibility = Visibility.Visible;
        }

        private void warningImage_MouseLeave(object sender, MouseEventArgs e)
        {
            _overlay.WarningMessagePopup.Visibility = Visibility.Hidden;
        }

        private void warningImage_MouseEnter(object sender, MouseEventArgs e)
        {
            _overlay.WarningMessagePopup.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The message text lives in the overlay's shared warning popup. Setting null removes the
        /// warning image. Any other value updates the popup and inserts the image once, right after
        /// the right arrow: at index 3, or at index 4 when the calling-frame button already
        /// occupies index 3.
        /// </summary>
        public string WarningMessage
        {
            get { return _overlay.WarningMessagePopup.Message; }
            set
            {
                if (value == null)
                {
                    _internalPanel.Children.Remove(_warningImageBorder);
                    return;
                }
                _overlay.WarningMessagePopup.Message = value;
                if (!_internalPanel.Children.Contains(_warningImageBorder))
                    _internalPanel.Children.Insert(_navigateToCallingFrameButton == null ? 3 : 4, _warningImageBorder);
            }
        }

        /// <summary>
        /// This is valid right after construction, because AddButton measures each button as it is
        /// created.
        /// </summary>
        public double ButtonHeight
        {
            get { return _leftButton.DesiredSize.Height; }
        }

        private RdiOverlay _overlay;
        private RdiScopeFrame _frame;

        /// <summary>
        /// Returns the width and height of str laid out in the label's typeface, style, weight,
        /// stretch and size; the brush plays no part in the measurement.
        /// </summary>
        private Size MeasureString(Label label, string str)
        {
            var ft = new FormattedText(str, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(label.FontFamily, label.FontStyle, label.FontWeight, label.FontStretch), label.FontSize, Brushes.Black, new NumberSubstitution(), TextFormattingMode.Ideal);
            return new Size(ft.Width, ft.Height);
        }

        /// <summary>
        /// Fixes the label width to the widest text it can show, "count / count", plus 6 for its
        /// 3-unit side padding, so the label does not resize when cycling. For example, with 12
        /// frames the width fits "12 / 12". The cycle arrows are not refreshed here; SetPosition
        /// does that.
        /// </summary>
        public void SetSiblingStatus(int frameCount, IList<RdiScopeFrame> siblingFrames)
        {
            _frameCount = frameCount;
            _siblingFrames = siblingFrames;
            _selectedFrameLabel.Width = MeasureString(_selectedFrameLabel, _frameCount + " / " + _frameCount).Width + 6;
        }

        /// <summary>
        /// Focusable doubles as the enabled flag. With 3 frames, at index 0 only the right arrow is
        /// active, and at index 2 only the left one. A disabled arrow gets the plain cursor and a
        /// foreground tinted 80 toward the background.
        /// </summary>
        private void updateCycleButtonState()
        {
            _leftButton.Focusable = _currentIndex > 0;
            _rightButton.Focusable = _currentIndex < _frameCount - 1;

            _leftButton.Cursor = _leftButton.Focusable ? Cursors.Hand : Cursors.Arrow;
            _rightButton.Cursor = _rightButton.Focusable ? Cursors.Hand : Cursors.Arrow;

            var colorFactor = 80;
            var grayedOutColor = _foregroundColor.Tint(_backgroundColor, colorFactor);
            _leftButton.Content = new Image { Source = RdiOverlayDrawings.GetFrameCycleArrow(NavigationDirection.Backwards, _leftButton.Focusable ? _foregroundColor : grayedOutColor) };
            _rightButton.Content = new Image { Source = RdiOverlayDrawings.GetFrameCycleArrow(NavigationDirection.Forwards, _rightButton.Focusable ? _foregroundColor : grayedOutColor) };
        }

        /// <summary>
        /// Adds the button's Tag step to the current index and drops any step that leaves the range
        /// 0 to frameCount-1, so at index 0 the left arrow publishes nothing. A valid step
        /// publishes the one-based frame number, so going right from index 1 sends 3. Any error
        /// inside the handler goes through ErrorHandler.
        /// </summary>
        private void frameCycleButton_Click(object sender, RoutedEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(
                () =>
                {
                    var button = (Button) sender;
                    var direction = (int) button.Tag;
                    var newIndex = _currentIndex + direction;
                    if (newIndex < 0 || newIndex >= _frameCount)
                        return;

                    EventRouter.Publish(new RdiFrameSelectedByUserEvent(_overlay.DocumentFilePath, _frame.Scope.DurableId, newIndex + 1));
                });
        }

        private void filterButton_Click(object sender, RoutedEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => _overlay.ResetFilters());
        }

        public void Hide()
        {
            Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// current is zero-based, but the label shows it one-based, so 0 with 4 frames reads "1 /
        /// 4". This also makes the control visible.
        /// </summary>
        public void SetPosition(int current)
        {
            _currentIndex = current;

            _selectedFrameLabel.Content = (current + 1) + " / " + _frameCount;

            updateCycleButtonState();
            Visibility = Visibility.Visible;
        }

        public int LineIndex { get; private set; }

        public double Left { get; private set; }

        public int CurrentIndex
        {
            get { return _currentIndex; }
        }

        public IWpfTextViewLine TextViewLine { get; set; }

        public bool VisibleByDefault
        {
            get { return true; }
        }

        public IList<RdiScopeFrame> SiblingFrames
        {
            get { return _siblingFrames; }
        }

        public bool IsTopLevelScope
        {
            get { return _isTopLevelScope; }
        }
    }
}
