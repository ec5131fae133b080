/*
 * Draws a bordered horizontal strip for one RDI scope. It shows the selected frame as "n / count"
 * between back and forward arrows, and can also hold a go-to-calling-frame button, a filter reset
 * button, a warning icon and a close button. Arrow clicks and label clicks do not change the
 * selection themselves; they publish events through EventRouter. The shown index changes only
 * through SetPosition, which also records it in the rendering system's retained state.
 * SetSiblingStatus supplies the frame count and sibling frames and fixes the label width. The
 * constructor creates the left button first because addWarningImage copies its border settings.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.RuntimeDataInspection;
using Panel = System.Windows.Controls.Panel;
using Point = System.Drawing.Point;
using Size = System.Windows.Size;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiFrameControls : Border, IRdiRenderableElement
    {
        /// <summary>
        /// Shows the 1-based position, set by SetPosition; clicking it asks for the frame selection
        /// popup.
        /// </summary>
        private Label _selectedFrameLabel;
        private Button _leftButton;
        private Button _rightButton;
        private Button _navigateToCallingFrameButton;

        /// <summary>
        /// Zero-based index of the shown frame; only SetPosition assigns it.
        /// </summary>
        private int _currentIndex;
        private int _frameCount;
        private IList<RdiScopeFrame> _siblingFrames;

        private readonly StackPanel _internalPanel;
        private Image _warningImage;
        private Border _warningImageBorder;

        private readonly LightweightColor _backgroundColor;
        private LightweightColor _foregroundColor;
        private readonly bool _isTopLevelScope;
        private readonly RdiOverlay _overlay;
        private readonly RdiScopeFrame _frame;
        protected readonly RdiRenderingSystem RenderingSystem;

        /// <summary>
        /// Every button and the warning icon use this height, so the strip is one editor line tall.
        /// </summary>
        public virtual double ElementHeight => RenderingSystem.LineHeight;

        public RdiFrameControls(RdiRenderingSystem renderingSystem, bool isTopLevelScope, int lineIndex, RdiOverlay overlay, RdiScopeFrame frame)
        {
            LineIndex = lineIndex;
            RenderingSystem = renderingSystem;

            _overlay = overlay;
            _isTopLevelScope = isTopLevelScope;
            _frame = frame;

            _backgroundColor = renderingSystem.UseDarkColor ? LightweightColor.Colors.Black : LightweightColor.Colors.White; 
            _foregroundColor = _backgroundColor.Invert();

            Background = new SolidColorBrush(_backgroundColor.ToWpfColor());
            Cursor = Cursors.Arrow;
            
            var foregroundBrush = new SolidColorBrush(_foregroundColor.ToWpfColor());
            BorderThickness = new Thickness(0.5);
            BorderBrush = foregroundBrush;

            _internalPanel = new StackPanel {Orientation = Orientation.Horizontal};
            Child = _internalPanel;

            // The order of these calls fixes the child positions: left button 0, label 1, right
            // button 2, then the optional calling-frame button at 3. WarningMessage relies on this
            // order when it inserts the warning icon.
            addLeftButton();
            addFrameSelectionLabel(foregroundBrush);
            addRightButton();
            
            if (_frame.CalledByFrameId != RdiScopeFrameIdentifier.Empty)
                addNavigateToCallingFrameButton();
            
            // Filter reset and close buttons only appear on the top-level scope's controls.
            if (_overlay.ActiveFilters.Count > 0 & isTopLevelScope)
                addFilterResetButton();

            // This creates the warning icon but does not add it to the panel; the WarningMessage
            // setter does that.
            addWarningImage();
            
            if (isTopLevelScope)
                addCloseButton();

            // Sets the arrow states from the current index and count, both zero at this point, so
            // both arrows start disabled.
            updateCycleButtonState();
        }

        private void addRightButton()
        {
            _rightButton = AddButton();
            _rightButton.Click += CycleFrameButtonClicked;
            // CycleFrameButtonClicked casts this Tag to int and adds it to the current index as
            // the step.
            _rightButton.Tag = 1;
        }

        private void addLeftButton()
        {
            _leftButton = AddButton();
            _leftButton.Click += CycleFrameButtonClicked;
            _leftButton.Tag = -1;
        }

        private void addFrameSelectionLabel(SolidColorBrush foregroundBrush)
        {
            _selectedFrameLabel = new Label
            {
                Background = Background,
                Padding = new Thickness(3, 0, 3, 0),
                Foreground = foregroundBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
            // Z-index 15 keeps these parts above the strip's own ZIndex of 10.
            Panel.SetZIndex(_selectedFrameLabel, 15);

            _selectedFrameLabel.Tag = "Click to choose frame";
            new RdiToolTip(_selectedFrameLabel, RenderingSystem)
            {
                ToolTip = "Click to choose frame"
            };

            _selectedFrameLabel.MouseLeftButtonDown += selectedFrameLabel_MouseLeftButtonDown;

            _internalPanel.Children.Add(_selectedFrameLabel);
        }

        private void addFilterResetButton()
        {
            var resetButton = AddButton();
            resetButton.Content = new Image {Source = RdiOverlayDrawings.GetFilterIcon(RenderingSystem.HighlightColor)};
            // Pluralisation is requested only when more than one filter is active, so a single
            // filter keeps the singular wording.
            resetButton.Tag = _overlay.ActiveFilters.Count + " active filter".PluraliseWhere(_overlay.ActiveFilters.Count > 1) + ".  Click to reset";
            new RdiToolTip(resetButton, RenderingSystem)
            {
                ToolTip = _overlay.ActiveFilters.Count + " active filter".PluraliseWhere(_overlay.ActiveFilters.Count > 1) + ".  Click to reset"
            };
            resetButton.Cursor = Cursors.Hand;
            Panel.SetZIndex(resetButton, 15);

            resetButton.Click += filterButton_Click;
        }

        private void addCloseButton()
        {
            var closeButton = AddButton();
            closeButton.Cursor = Cursors.Hand;
            Panel.SetZIndex(closeButton, 15);

            closeButton.Tag = "Close RDI overlay";
            new RdiToolTip(closeButton, RenderingSystem)
            {
                ToolTip = "Close RDI overlay"
            };

            closeButton.Content = new Image {Source = RdiOverlayDrawings.GetCross(_foregroundColor)};
            closeButton.Click += CloseButton_Click;

            closeButton.Visibility = Visibility.Visible;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            _overlay.CloseOverlay();
        }

        /// <summary>
        /// Creates a themed button and adds it to the end of the strip, so the order of calls
        /// decides where it sits.
        /// </summary>
        public Button AddButton()
        {
            var button = new Button
            {
                Padding = new Thickness(3),
                Foreground = new SolidColorBrush(_foregroundColor.ToWpfColor()),
                Background = Background,
                Height = ElementHeight,
                Style = new Style
                {
                    Triggers =
                    {
                        new Trigger
                        {
                            // While the mouse is over the button, the trigger keeps the normal
                            // background, so hovering gives no highlight colour.
                            Property = IsMouseOverProperty,
                            Value = true,
                            Setters =
                            {
                                new Setter {Property = BackgroundProperty, Value = Background},
                                new Setter {Property = CursorProperty, Value = Cursors.Arrow}
                            }
                        }
                    }
                }
            };
            _internalPanel.Children.Add(button);

            // Measuring with unbounded space gives the button a DesiredSize right away, before any
            // layout pass.
            button.Measure(new Size(double.MaxValue, double.MaxValue));

            return button;
        }

        private void addNavigateToCallingFrameButton()
        {
            // Guard so that repeated calls never add a second button.
            if (_navigateToCallingFrameButton != null)
                return;

            _navigateToCallingFrameButton = AddButton();
            _navigateToCallingFrameButton.Content = new Image { Source = RdiOverlayDrawings.GetBackwardNavigationArrow(_foregroundColor) };
            _navigateToCallingFrameButton.Tag = "Go to calling frame";

            new RdiToolTip(_navigateToCallingFrameButton, RenderingSystem)
            {
                ToolTip = "Go to calling frame"
            };

            _navigateToCallingFrameButton.Click += navigateToCallingFrameButton_Click;
            _navigateToCallingFrameButton.Cursor = Cursors.Hand;
            Panel.SetZIndex(_navigateToCallingFrameButton, 15);

            _navigateToCallingFrameButton.Visibility = Visibility.Visible;
        }

        private void navigateToCallingFrameButton_Click(object sender, RoutedEventArgs e)
        {
            _overlay.NavigateToScopeFrame(_frame.CalledByFrameId);
        }

        private void selectedFrameLabel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var parentWindowHandle = RenderingSystem.GetParentWindowHandle(this);
            // Converts the strip's screen location to a WinForms point for the parent window
            // handle. The popup receives a 1-based current frame number and the total frame count.
            EventRouter.Publish(new RdiFrameSelectionPopupRequestedEvent(RenderingSystem.GetLocationOnScreen(this).ToWinformsPoint(parentWindowHandle), parentWindowHandle, new RdiFrameSelectionPopupInfo(_overlay.DocumentFilePath, _frame.Scope.DurableId, _currentIndex + 1, _frameCount)));
        }

        private void addWarningImage()
        {
            _warningImageBorder = new Border();
            _warningImage = new Image();
            _warningImage.Source = RdiOverlayDrawings.GetWarningIcon();
            _warningImage.MouseEnter += warningImage_MouseEnter;
            _warningImage.MouseLeave += warningImage_MouseLeave;

            // Copies the left button's border and background, so _leftButton must already exist.
            _warningImageBorder.BorderThickness = _leftButton.BorderThickness;
            _warningImageBorder.BorderBrush = _leftButton.BorderBrush;
            _warningImageBorder.Background = _leftButton.Background;
            // Square icon, one line high on each side.
            _warningImageBorder.Width = _warningImageBorder.Height = ElementHeight;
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

        public string WarningMessage
        {
            // Reads the overlay's shared popup, so it returns whatever message the popup currently
            // holds.
            get { return _overlay.WarningMessagePopup.Message; }
            set
            {
                // Null removes the warning icon from the strip but leaves the popup's last message
                // unchanged.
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
        /// Measures the text using the label's font family, style, weight, stretch and size; the
        /// brush has no effect on the size.
        /// </summary>
        private Size MeasureString(Label label, string str)
        {
            var text = new FormattedText(
                str,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(label.FontFamily, label.FontStyle, label.FontWeight, label.FontStretch),
                label.FontSize,
                Brushes.Black,
                new NumberSubstitution(),
                TextFormattingMode.Ideal);

            return new Size(text.Width, text.Height);
        }

        public void SetSiblingStatus(int frameCount, IList<RdiScopeFrame> siblingFrames)
        {
            _frameCount = frameCount;
            _siblingFrames = siblingFrames;

            // Sizes the label for its widest text, with the count on both sides. For example, a
            // count of 12 gives "12 / 12", plus 6 for the 3-unit left and right padding, so the
            // width stays fixed as the index changes.
            _selectedFrameLabel.Width = MeasureString(_selectedFrameLabel, _frameCount + " / " + _frameCount).Width + 6;
        }

        private void updateCycleButtonState()
        {
            // Focusable serves as the enabled flag. For example, with count 3 and index 2 the left
            // arrow is on and the right is off; with count 0 both are off.
            _leftButton.Focusable = _currentIndex > 0;
            _rightButton.Focusable = _currentIndex < _frameCount - 1;

            _leftButton.Cursor = _leftButton.Focusable ? Cursors.Hand : Cursors.Arrow;
            _rightButton.Cursor = _rightButton.Focusable ? Cursors.Hand : Cursors.Arrow;

            Panel.SetZIndex(_leftButton, 15);
            Panel.SetZIndex(_rightButton, 15);

            // Disabled arrows use the foreground colour tinted toward the background by 80.
            var disabledColor = _foregroundColor.Tint(_backgroundColor, 80);
            _leftButton.Content = new Image { Source = RdiOverlayDrawings.GetFrameCycleArrow(NavigationDirection.Backwards, _leftButton.Focusable ? _foregroundColor : disabledColor) };
            _rightButton.Content = new Image { Source = RdiOverlayDrawings.GetFrameCycleArrow(NavigationDirection.Forwards, _rightButton.Focusable ? _foregroundColor : disabledColor) };
        }

        public void CycleFrameButtonClicked(object sender, RoutedEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var direction = (int) ((Button) sender).Tag;
                var newFrameIndex = _currentIndex + direction;

                // When stepping back from an index beyond the end, the target is clamped to the
                // last frame. For example, index 5 with count 3 gives 4, which is clamped to 2.
                if (direction < 0 && newFrameIndex >= _frameCount && _frameCount > 0)
                    newFrameIndex = _frameCount - 1;

                // Steps outside 0..count-1 publish nothing, so clicking a disabled arrow has no
                // effect.
                if (newFrameIndex < 0 || newFrameIndex >= _frameCount)
                    return;
                
                // The event carries the frame number as 1-based.
                EventRouter.Publish(new RdiFrameSelectedByUserEvent(_overlay.DocumentFilePath, _frame.Scope.DurableId, newFrameIndex + 1));
            });
        }

        private void filterButton_Click(object sender, RoutedEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => _overlay.ResetFilters());
        }

        public void Hide()
        {
            // SetPosition makes the strip visible again.
            Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// `current` is zero-based; newFrameCount replaces the stored count only when it is given.
        /// </summary>
        public void SetPosition(int current, int? newFrameCount = null)
        {
            if (newFrameCount != null)
                _frameCount = newFrameCount.Value;

            _currentIndex = current;

            // Stores the selection per scope DurableId in the rendering system's retained state,
            // as an unsigned value.
            RenderingSystem.RetainedState.SelectedFrameIndexByScope[_frame.Scope.DurableId] = (uint) current;

            _selectedFrameLabel.Content = (current + 1) + " / " + _frameCount;
            updateCycleButtonState();

            Visibility = Visibility.Visible;
        }

        public int FrameCount => _frameCount;

        public int LineIndex { get; private set; }
        public double Left { get;}
        public int CurrentIndex => _currentIndex;
        public bool VisibleByDefault => true;
        public IList<RdiScopeFrame> SiblingFrames => _siblingFrames;
        public bool IsTopLevelScope => _isTopLevelScope;

        public int ZIndex => 10;

        public double VerticalOffset => 0;

        public Button RightButton => _rightButton;

        public Button LeftButton => _leftButton;

        public Label SelectedFrameLabel => _selectedFrameLabel;

        public void MapIndexes(DocumentLineMap map, DocumentLineColumnMap columnMap)
        {
            // Moves the element to the line that its old line now maps to after document edits.
            LineIndex = map.GetUpdatedLineForLine(LineIndex);
        }
    }
}
