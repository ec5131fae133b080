/*
 * Shows a popup for one data point marker on the runtime data inspection overlay. The popup is a
 * small toolbar stacked above a bordered pane that holds either a custom data viewer or a text
 * label of the value. SetVisibleDetails builds and lays out all content, and it must run before
 * Show, SetPinStatus or ApplyRetainedState, because they rely on its DesiredSize and _toolBarTray.
 * While unpinned, the popup sits centred above the marker and closes when the mouse leaves.
 * Pinning detaches it from the marker, records its position in the rendering system's retained
 * state and draws a dashed line back to the marker.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using nCrunch.Common;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.TestRuntime.RuntimeDataInspection;
using nCrunch.VSAddIn.WpfUI;
using ObjectExtensions = nCrunch.Common.ObjectExtensions;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiDataPointValuePopup : StackPanel, IRdiOverlayPopup
    {
        /// <summary>
        /// Longest text shown in the label; longer strings are shortened by truncateRdiString.
        /// </summary>
        public static int MaxStringLengthInUI = 200;
        private LightweightColor _foregroundColor;
        private LightweightColor _backgroundColor;
        private RdiRenderingSystem _renderingSystem;
        private double _fontSize;
        private double _markerMiddleX;
        private int _lineIndex;
        private Border _valueBorder;
        private RdiToolBarTray _toolBarTray;
        private RdiDataPointMarker _parentMarker;
        private RdiDragAction _dragAction;
        private ToggleButton _setFilterButton;
        private bool _isPinned;

        /// <summary>
        /// Null until the popup is pinned or restored. The same object sits in the rendering
        /// system's retained list, so writing Left/Top here updates the saved position directly.
        /// </summary>
        private RdiDataPointValuePopupRetainedState _retainedState;

        private RdiDataPointValue _value;

        public RdiDataPointValuePopup(RdiRenderingSystem renderingSystem, RdiDataPointMarker parentMarker, 
            int lineIndex, double markerMiddleX, double fontSize)
        {
            _renderingSystem = renderingSystem;
            _backgroundColor = renderingSystem.BackgroundColor;
            _foregroundColor = renderingSystem.ForegroundColor;
            _fontSize = fontSize;
            _lineIndex = lineIndex;
            _markerMiddleX = markerMiddleX;
            _parentMarker = parentMarker;
            // Drag moves report each new position to OnPopupPositionChanged, so the saved position
            // and the connecting line follow the popup.
            _dragAction = new RdiDragAction(this, renderingSystem)
            {
                OnPositionChanged = OnPopupPositionChanged
            };

            Orientation = Orientation.Vertical;
            HorizontalAlignment = HorizontalAlignment.Center;
        }

        /// <summary>
        /// Rebuilds all children from scratch on every call. Each part is measured and arranged
        /// immediately rather than waiting for a layout pass, so DesiredSize is already valid when
        /// Show positions the panel.
        /// </summary>
        public void SetVisibleDetails(RdiDataPointValue value)
        {
            _value = value;
            Children.Clear();

            var popupFrame = new Border();

            popupFrame.Margin = new Thickness(0);
            popupFrame.CornerRadius = new CornerRadius(0);
            // There is no bottom edge; the value border stacked directly beneath supplies the line
            // between toolbar and value.
            popupFrame.BorderThickness = new Thickness(1,1,1,0);
            popupFrame.BorderBrush = new SolidColorBrush(_foregroundColor.Tint(_backgroundColor, 50).ToWpfColor());

            popupFrame.Padding = new Thickness(0);
            popupFrame.Background = new SolidColorBrush(_backgroundColor.ToWpfColor());
            popupFrame.HorizontalAlignment = HorizontalAlignment.Center;

            addToolBar(popupFrame);
            // Combines the frame's padding, border and margin so the frame is sized to the toolbar
            // plus those edges.
            var childFrameBorders = popupFrame.Padding.Collapse().Add(popupFrame.BorderThickness.Collapse().Add(popupFrame.Margin.Collapse()));
            popupFrame.Width = _toolBarTray.Width + childFrameBorders.Width;
            popupFrame.Height = _toolBarTray.Height + childFrameBorders.Height;
            popupFrame.Measure(new Size(popupFrame.Width, popupFrame.Height));
            popupFrame.Arrange(new Rect(popupFrame.DesiredSize));

            Children.Add(popupFrame);

            _valueBorder = new Border();

            _valueBorder.Margin = new Thickness(0);
            _valueBorder.CornerRadius = new CornerRadius(0);
            _valueBorder.BorderThickness = new Thickness(1);
            _valueBorder.BorderBrush = new SolidColorBrush(_foregroundColor.Tint(_backgroundColor, 50).ToWpfColor());
            _valueBorder.Background = new SolidColorBrush(_backgroundColor.ToWpfColor());
            _valueBorder.HorizontalAlignment = HorizontalAlignment.Center;
            // Keeps the value pane at least as wide as the toolbar frame above it.
            _valueBorder.MinWidth = popupFrame.Width;
            // A transparent brush, unlike no brush, makes the whole panel hit-testable, so mouse
            // move and leave events fire over gaps between children too.
            Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            Cursor = System.Windows.Input.Cursors.Arrow;

            // Custom viewers get 1 unit of padding; plain text labels get 3.
            if (value.Value is RdiCustomDataTypePayload custom)
            {
                _valueBorder.Padding = new Thickness(1);
                createCustomPayloadContent(custom);
            }
            else
            {
                _valueBorder.Padding = new Thickness(3);
                createInnerLabel(value);
            }

            var childBorders = _valueBorder.Padding.Collapse().Add(_valueBorder.BorderThickness.Collapse().Add(_valueBorder.Margin.Collapse()));
            // Uses the child's existing DesiredSize, so the child must already be measured;
            // createInnerLabel does this for text labels.
            var childMeasuredSize = childBorders.Add(_valueBorder.Child.DesiredSize);
            _valueBorder.Measure(childMeasuredSize);
            _valueBorder.Arrange(new Rect(_valueBorder.DesiredSize));
            
            Children.Add(_valueBorder);

            // The panel takes the wider of the two parts and their combined height.
            this.Measure(new Size(Math.Max(_valueBorder.DesiredSize.Width, popupFrame.DesiredSize.Width), _valueBorder.DesiredSize.Height + popupFrame.DesiredSize.Height));
            this.Arrange(new Rect(this.DesiredSize));
        }

        /// <summary>
        /// Reads _value, so SetVisibleDetails must assign it first. The pin button is set from
        /// _isPinned so that a rebuild keeps the current pin state.
        /// </summary>
        private void addToolBar(Border border)
        {
            _toolBarTray = new RdiToolBarTray(_renderingSystem);
            _toolBarTray.PinStatusChanged = SetPinStatus;
            _toolBarTray.PinButton.IsChecked = _isPinned;
            
            _toolBarTray.Bar.Padding = new Thickness(0);
            _toolBarTray.Bar.Margin = new Thickness(0);

            _toolBarTray.Margin = new Thickness(0);
            _toolBarTray.HorizontalAlignment = HorizontalAlignment.Center;
            
            _setFilterButton = new ToggleButton();
            var filterImage = new Image();
            filterImage.Source = RdiOverlayDrawings.GetFilterIcon(_renderingSystem.HighlightColor);
            filterImage.Width = filterImage.Height = 12;
            _setFilterButton.Content = filterImage;
            _setFilterButton.Click += SetFilterButton_Click;
            // Starts checked when the parent marker already has a filter.
            _setFilterButton.IsChecked = _parentMarker.Filter != null;
            _setFilterButton.Tag = "Open filterable values for this data point";
            new RdiToolTip(_setFilterButton, _renderingSystem)
            {
                ToolTip = "Open filterable values for this data point"
            };
            _toolBarTray.Bar.Items.Add(_setFilterButton);

            var pinButton = new Button();

            // A null value gets no copy button, leaving the filter toggle as the only extra item.
            if (_value.Value != null)
            {
                var copyImageSource = new Image();
                copyImageSource.Source = _renderingSystem.UseDarkColor
                    ? RdiResources.CopyToClipboardDark
                    : RdiResources.CopyToClipboardLight;
                copyImageSource.Width = copyImageSource.Height = 16;
                pinButton.Content = copyImageSource;
                pinButton.Click += CopyToClipboardButton_Click;

                if (_value.Value is RdiCustomDataTypePayload)
                {
                    new RdiToolTip(pinButton, _renderingSystem)
                    {
                        ToolTip = "Copy value to clipboard (as image)"
                    };
                }
                else
                {                
                    new RdiToolTip(pinButton, _renderingSystem)
                    {
                        ToolTip = "Copy value to clipboard"
                    };
                }

                _toolBarTray.Bar.Items.Add(pinButton);
            }
            
            // Each toolbar item gets 23 units plus 10 overall. For example, two items give a bar
            // width of 56, a tray width of 47 and a height of 28.
            _toolBarTray.Bar.Width = _toolBarTray.Bar.Items.Count * 23 + 10;
            _toolBarTray.Bar.Height = 28;
            _toolBarTray.Width = _toolBarTray.Bar.Width - 9;
            _toolBarTray.Height = _toolBarTray.Bar.Height;
            _toolBarTray.Adjust(new Size(_toolBarTray.Width, _toolBarTray.Height));
            border.Child = _toolBarTray;
        }

        private void CopyToClipboardButton_Click(object sender, RoutedEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                _renderingSystem.TryCopyDataValueToClipboard(_value);
            });
        }

        private void SetFilterButton_Click(object sender, RoutedEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // The toggle is always unchecked on click, so its checked look only reflects the
                // filter state from when the toolbar was built. Clicking opens the search popup
                // when there is no filter and removes the existing filter otherwise.
                _setFilterButton.IsChecked = false;
                if (_parentMarker.Filter == null)
                    _renderingSystem.OpenDataValueSearchPopup(this, _value.DataPoint);
                else
                    _renderingSystem.Overlay.RemoveFilterForDataPoint(_parentMarker.Filter.DataPoint);
                e.Handled = true;
            });
        }

        public void Show()
        {
            // A pinned popup keeps its current canvas position. An unpinned one is placed with its
            // bottom on the marker's line and centred on the marker, clamped at 0. For example,
            // with marker middle 40 and width 100, Left = max(-10, 0) = 0.
            if (!_isPinned)
            {
                Canvas.SetTop(this, _renderingSystem.ConvertLineIndexToCanvasVerticalOffset(_lineIndex) - this.DesiredSize.Height);
                Canvas.SetLeft(this, Math.Max(_markerMiddleX - (DesiredSize.Width / 2), 0));
                SetZIndex(this, 99999);
            }

            _renderingSystem.Overlay.Children.Add(this);
            Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Also tells the parent marker and drops any retained state, so a hidden pinned popup
        /// isn't restored later.
        /// </summary>
        public void Hide()
        {
            Visibility = Visibility.Hidden;
            _renderingSystem.Overlay.Children.Remove(this);
            _parentMarker.ClosePopup(this);

            if (_retainedState != null)
                _renderingSystem.RetainedState.DataPointValuePopupRetainedState.Remove(_retainedState);
        }

        private void createCustomPayloadContent(RdiCustomDataTypePayload payload)
        {
            // The viewer is looked up by the payload's handler id and given the current theme
            // colours.
            _valueBorder.Child = _renderingSystem.GetDataViewerForDataType(payload.RdiDataTypeHandlerId).CreateViewingPane(payload.CustomData, _renderingSystem.ForegroundColor,
                _renderingSystem.BackgroundColor);
        }

        private void createInnerLabel(RdiDataPointValue value)
        {
            var innerLabel = new Label();

            innerLabel.FontFamily = new FontFamily("Segoe UI");
            innerLabel.FontSize = _fontSize;
            innerLabel.Background = new SolidColorBrush(_backgroundColor.ToWpfColor());
            innerLabel.Padding = new Thickness(2);
            innerLabel.VerticalContentAlignment = VerticalAlignment.Center;
            innerLabel.VerticalAlignment = VerticalAlignment.Center;
            innerLabel.HorizontalAlignment = HorizontalAlignment.Center;
            innerLabel.HorizontalContentAlignment = HorizontalAlignment.Center;
            var labelValue = getLabelValue(value);
            // WPF Label content treats a single underscore as an access key marker; doubling it
            // shows a literal underscore.
            labelValue = labelValue.Replace("_", "__");
            
            // Null values and exceptions are drawn dimmed and italic, so they stand apart from
            // real values.
            if (value.Value == null || value.DataType == RdiDataReferenceDataType.Exception)
            {
                innerLabel.Foreground = new SolidColorBrush(_foregroundColor.Tint(_backgroundColor, 50).ToWpfColor());
                innerLabel.FontStyle = FontStyles.Italic;
            }
            else
            {
                innerLabel.FontStyle = FontStyles.Normal;
                innerLabel.Foreground = new SolidColorBrush(_foregroundColor.ToWpfColor());
            }

            innerLabel.Content = labelValue;
            // Measured with unlimited space so the label takes its natural text size, which
            // SetVisibleDetails then uses to size the value border.
            innerLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            innerLabel.Arrange(new Rect(innerLabel.DesiredSize));

            _valueBorder.Child = innerLabel;
        }

        /// <summary>
        /// The cast throws when the value pane holds a custom viewer instead of a Label.
        /// </summary>
        public Label Label => (Label) _valueBorder.Child;

        /// <summary>
        /// The cast throws unless the pane holds a StackPanel, so this is valid only for custom
        /// viewers that return one.
        /// </summary>
        public StackPanel CustomPayloadContent => (StackPanel)_valueBorder.Child;

        public RdiToolBarTray ToolBarTray => _toolBarTray;

        public bool IsPinned => _isPinned;

        public Line ConnectingLine { get; private set; }

        public void PinAndStartDrag()
        {
            SetPinStatus(true);
            _dragAction.StartDragAction();
        }

        /// <summary>
        /// The value must be non-null. For example, 250 characters with a limit of 200 become the
        /// first 196 characters plus " ...", exactly 200 in total.
        /// </summary>
        private static string truncateRdiString(string value)
        {
            if (value.Length > MaxStringLengthInUI)
                return value.Substring(0, MaxStringLengthInUI - 4) + " ...";
            return value;
        }

        private static string getLabelValue(RdiDataPointValue value)
        {
            // Exception data shows "(no data)"; otherwise "(null)" is passed as the fallback text
            // before truncation.
            return value.DataType == RdiDataReferenceDataType.Exception ? "(no data)" : 
                truncateRdiString(ObjectExtensions.ToStringWithNullTolerance(value.Value, "(null)"));
        }

        /// <summary>
        /// Pinning detaches the popup from the marker and creates its retained state only once,
        /// from the current canvas position. Unpinning removes the connecting line and then closes
        /// the popup through Hide, which also discards the retained state.
        /// </summary>
        public void SetPinStatus(bool isPinned)
        {
            _toolBarTray.PinButton.IsChecked = _isPinned = isPinned;
            if (isPinned)
            {
                _parentMarker.DetachPopup(this);
                if (_retainedState == null)
                {
                    _retainedState = new RdiDataPointValuePopupRetainedState
                    {
                        Left = Canvas.GetLeft(this),
                        Top = Canvas.GetTop(this),
                        Id = _parentMarker.DataPointId
                    };
                    _renderingSystem.RetainedState.DataPointValuePopupRetainedState.Add(_retainedState);
                }

                updateConnectingLine();
            }
            else
            {
                updateConnectingLine();
                Hide();
            }
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                base.OnMouseMove(e);
                
                // Ignores moves while any drag is running, so a drag isn't restarted on every
                // mouse move.
                if (RdiDragAction.DragInProgress)
                    return;

                // Moving with the left button held pins the popup and starts dragging it.
                if (_renderingSystem.IsLeftMousButtonPressed(e))
                {
                    SetPinStatus(true);
                    _dragAction.StartDragAction();
                }
            });
        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                base.OnMouseLeave(e);

                // Only unpinned popups close when the mouse leaves; pinned ones stay until
                // unpinned.
                if (!_isPinned)
                {
                    _isPinned = false;
                    updateConnectingLine();
                    Hide();
                    e.Handled = true;
                }
            });
        }

        /// <summary>
        /// When not pinned, removes any existing line. When pinned, creates the dashed line once
        /// and then sets its ends on every call: from the marker's left + 5 and top + 2 to the
        /// popup's centre.
        /// </summary>
        private void updateConnectingLine()
        {
            if (!IsPinned)
            {
                if (ConnectingLine != null)
                {
                    _renderingSystem.Overlay.Children.Remove(ConnectingLine);
                    ConnectingLine = null;
                }
            }
            else if (IsPinned)
            {
                if (ConnectingLine == null)
                {
                    ConnectingLine = new Line();
                    ConnectingLine.Stroke = new SolidColorBrush(_renderingSystem.ForegroundColor.ToWpfColor());
                    ConnectingLine.StrokeThickness = 1;
                    ConnectingLine.StrokeDashArray = new DoubleCollection {1, 2};
                    ConnectingLine.Tag = new ConnectingLineTag();
                    _renderingSystem.Overlay.Children.Add(ConnectingLine);
                    ConnectingLine.Visibility = Visibility.Visible;
                }

                ConnectingLine.X1 = Canvas.GetLeft(_parentMarker) + 5;
                ConnectingLine.X2 = Canvas.GetLeft(this) + (DesiredSize.Width / 2);
                ConnectingLine.Y1 = Canvas.GetTop(_parentMarker) + 2;
                ConnectingLine.Y2 = Canvas.GetTop(this) + (DesiredSize.Height / 2);
            }
        }

        /// <summary>
        /// Assumes _retainedState is set, which holds once pinning has happened, and drags start
        /// only after pinning.
        /// </summary>
        public void OnPopupPositionChanged(Point newPosition)
        {
            _retainedState.Left = newPosition.X;
            _retainedState.Top = newPosition.Y;
            updateConnectingLine();
        }

        /// <summary>
        /// Assigns the saved state before SetPinStatus so no second entry is created and added to
        /// the list. The line is redrawn after the move because SetPinStatus drew it at the old
        /// position.
        /// </summary>
        public void ApplyRetainedState(RdiDataPointValuePopupRetainedState retainedState)
        {
            _retainedState = retainedState;
            SetPinStatus(true);
            Canvas.SetLeft(this, _retainedState.Left);
            Canvas.SetTop(this, _retainedState.Top);
            updateConnectingLine();
        }

        /// <summary>
        /// Only toggles visibility and keeps the popup, line and retained state on the overlay,
        /// unlike Hide.
        /// </summary>
        public void SetOffscreenState(bool isOffscreen)
        {
            if (isOffscreen)
            {
                Visibility = Visibility.Hidden;
                if (ConnectingLine != null)
                    ConnectingLine.Visibility = Visibility.Hidden;
            }
            else
            {
                Visibility = Visibility.Visible;
                if (ConnectingLine != null)
                    ConnectingLine.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// The saved pin position for a popup, keyed by the data point's durable id, with canvas
    /// coordinates.
    /// </summary>
    public class RdiDataPointValuePopupRetainedState
    {
        public RdiDataPointDurableId Id;
        public double Left, Top;
    }
}
