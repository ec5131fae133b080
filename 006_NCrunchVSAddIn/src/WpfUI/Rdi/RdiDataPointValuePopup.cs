/*
 * Shows a data point's value as a floating panel on the editor overlay canvas. The panel is a
 * toolbar strip with filter, pin and copy buttons above a bordered value area holding either a
 * text label or a custom viewer pane. SetVisibleDetails rebuilds and measures all children, so
 * Show can place the popup just above the marker's line, centred on the marker. Pinning, by
 * button, by drag or through ApplyRetainedState, detaches the popup from its marker, records its
 * position in the rendering system's retained state and draws a dotted line back to the marker.
 * Unpinning, or the mouse leaving an unpinned popup, hides it, removing it from the overlay, the
 * marker and the retained state. RdiDragAction reports moves through OnPopupPositionChanged, which
 * updates the saved position and the line.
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
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using Line = System.Windows.Shapes.Line;
using Point = System.Windows.Point;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
	public class RdiDataPointValuePopup : StackPanel, IRdiOverlayPopup
	{
		private nCrunch.Core.LightweightColor _foregroundColor;
		private nCrunch.Core.LightweightColor _backgroundColor;
		private RdiRenderingSystem _renderingSystem;
		private double _fontSize;
		private double _markerMiddleX;
		private int _lineIndex;
		private bool _isPinned;

		/// <summary>
		/// Null until the popup is first pinned or given state through ApplyRetainedState;
		/// OnPopupPositionChanged writes to it, so drags are started only after pinning.
		/// </summary>
		private RdiDataPointValuePopupRetainedState _retainedState;

		/// <summary>
		/// Static and writable, so a change affects every popup. Longer labels are cut to exactly
		/// this length including the trailing " ...": a 250-character value becomes 196 characters
		/// plus " ...", 200 in all.
		/// </summary>
		public static int MaxStringLengthInUI = 200;
		private Border _valueBorder;
		private RdiToolBarTray _toolBarTray;
		private RdiDataPointMarker _parentMarker;
		private RdiDragAction _dragAction;

		private ToggleButton _setFilterButton;

		private RdiDataPointValue _value;

		/// <summary>
		/// Both properties cast the same child; each is valid only for the matching kind of value,
		/// and the cast throws otherwise.
		/// </summary>
		public Label Label => ((Label)_valueBorder.Child);
		public StackPanel CustomPayloadContent => ((StackPanel)_valueBorder.Child);

		public RdiToolBarTray ToolBarTray => _toolBarTray;

		public bool IsPinned => _isPinned;

		public Line ConnectingLine { get; private set; }
		
		public RdiDataPointValuePopup(
			RdiRenderingSystem renderingSystem,
			RdiDataPointMarker parentMarker,
			int lineIndex,
			double markerMiddleX,
			double fontSize)
		{
			_renderingSystem = renderingSystem;
			_backgroundColor = renderingSystem.BackgroundColor;
			_foregroundColor = renderingSystem.ForegroundColor;
			_fontSize = fontSize;
			_lineIndex = lineIndex;
			_markerMiddleX = markerMiddleX;
			_parentMarker = parentMarker;

			_dragAction = new RdiDragAction(this, renderingSystem)
			{
				OnPositionChanged = OnPopupPositionChanged
			};

			Orientation = Orientation.Vertical;
			HorizontalAlignment = HorizontalAlignment.Left;
		}

		public void SetVisibleDetails(RdiDataPointValue value)
		{
			_value = value;

			// The whole popup is rebuilt on every call, including a new toolbar tray, so the
			// buttons always match the latest value.
			Children.Clear();

			var toolBarBorder = new Border()
			{
				Margin = new Thickness(0),
				CornerRadius = new CornerRadius(0),
				BorderThickness = new Thickness(1, 1, 1, 0),
				BorderBrush = new SolidColorBrush(_foregroundColor.Tint(_backgroundColor, 50).ToWpfColor()),
				Padding = new Thickness(0),
				Background = new SolidColorBrush(_backgroundColor.ToWpfColor()),
				HorizontalAlignment = HorizontalAlignment.Left
			};

			// addToolBar reads _value, which is why _value is assigned first.
			addToolBar(toolBarBorder);

			// The border's padding, border thickness and margin are combined and added to the tray
			// size, so the border exactly fits the tray.
			var toolbarBorderPadding = toolBarBorder.Padding.Collapse()
				.Add(toolBarBorder.BorderThickness.Collapse())
				.Add(toolBarBorder.Margin.Collapse());

			toolBarBorder.Width = _toolBarTray.Width + toolbarBorderPadding.Width;
			toolBarBorder.Height = _toolBarTray.Height + toolbarBorderPadding.Height;

			// Measured and arranged now, before display, so its size is known for the value area's
			// MinWidth and for Show.
			toolBarBorder.Measure(new Size(toolBarBorder.Width, toolBarBorder.Height));
			toolBarBorder.Arrange(new Rect(toolBarBorder.DesiredSize));

			Children.Add(toolBarBorder);

			_valueBorder = new Border
			{
				Margin = new Thickness(0),
				CornerRadius = new CornerRadius(0),
				BorderThickness = new Thickness(1),
				BorderBrush = new SolidColorBrush(_foregroundColor.Tint(_backgroundColor, 50).ToWpfColor()),
				Background = new SolidColorBrush(_backgroundColor.ToWpfColor()),
				HorizontalAlignment = HorizontalAlignment.Left,
				MinWidth = toolBarBorder.Width
			};

			// A fully transparent brush rather than none keeps the panel hit-testable over gaps
			// between children, so mouse events still arrive there.
			Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
			Cursor = System.Windows.Input.Cursors.Arrow;

			// Custom payloads get a viewer pane with thinner padding; every other value gets a
			// text label.
			if (value.Value is RdiCustomDataTypePayload payload)
			{
				_valueBorder.Padding = new Thickness(1);
				createCustomPayloadContent(payload);
			}
			else
			{
				_valueBorder.Padding = new Thickness(3);
				createInnerLabel(value);
			}

			var valueBorderPadding = _valueBorder.Padding.Collapse()
				.Add(_valueBorder.BorderThickness.Collapse())
				.Add(_valueBorder.Margin.Collapse());

			// The border is offered its child's desired size plus its own padding, thickness and
			// margin; a label child was already measured in createInnerLabel.
			var size = valueBorderPadding.Add(_valueBorder.Child.DesiredSize);

			_valueBorder.Measure(size);
			_valueBorder.Arrange(new Rect(_valueBorder.DesiredSize));

			Children.Add(_valueBorder);

			// Children are stacked vertically, so the height is set to the sum of both, keeping
			// DesiredSize known before Show places the popup above its line.
			Measure(new Size(
				Math.Max(_valueBorder.DesiredSize.Width, toolBarBorder.DesiredSize.Width),
				_valueBorder.DesiredSize.Height + toolBarBorder.DesiredSize.Height));
			Arrange(new Rect(DesiredSize));
		}

		private void addToolBar(Border border)
		{
			_toolBarTray = new RdiToolBarTray(_renderingSystem);

			_toolBarTray.PinStatusChanged = SetPinStatus;
			// Reflects the current pin state, so a pinned popup keeps its checked pin button
			// across rebuilds.
			_toolBarTray.PinButton.IsChecked = _isPinned;

			_toolBarTray.Bar.Padding = new Thickness(0);
			_toolBarTray.Bar.Margin = new Thickness(0);
			_toolBarTray.Margin = new Thickness(0);
			_toolBarTray.HorizontalAlignment = HorizontalAlignment.Left;

			_setFilterButton = new ToggleButton();

			var icon = new Image()
			{
				Source = RdiOverlayDrawings.GetFilterIcon(_renderingSystem.HighlightColor),
				Width = 12,
				Height = 12
			};

			_setFilterButton.Content = icon;
			_setFilterButton.Click += SetFilterButton_Click;
			// Checked when the marker already has a filter; the click handler then removes that
			// filter instead of opening the search popup.
			_setFilterButton.IsChecked = _parentMarker.Filter != null;
			_setFilterButton.Tag = "Open filterable values for this data point";
			new RdiToolTip(_setFilterButton, _renderingSystem) {ToolTip = "Open filterable values for this data point"};
			_toolBarTray.Bar.Items.Add(_setFilterButton);

			// Copy to clipboard

			var copyToClipboardButton = new Button();

			// The copy button is added only when there is a value, which changes the item count
			// used for the toolbar width below.
			if (_value.Value != null)
			{
				var copyToClipboardButtonContent = new Image
				{
					Source = _renderingSystem.UseDarkColor ? RdiResources.CopyToClipboardDark : RdiResources.CopyToClipboardLight,
					Width = 16,
					Height = 16
				};

				copyToClipboardButton.Content = copyToClipboardButtonContent;
				copyToClipboardButton.Click += CopyToClipboardButton_Click;

				if (_value.Value is RdiCustomDataTypePayload)
				{
					new RdiToolTip(copyToClipboardButton, _renderingSystem) {ToolTip = "Copy value to clipboard (as image)"};
				}
				else
				{
					new RdiToolTip(copyToClipboardButton, _renderingSystem) { ToolTip = "Copy value to clipboard" };
				}

				_toolBarTray.Bar.Items.Add(copyToClipboardButton);
			}

			// End of copy to clipboard

			_toolBarTray.Bar.Width = _toolBarTray.Bar.Items.Count * 23 + 10;
			// The bar width grows by 23 per toolbar item plus 10, and the tray is 9 narrower than
			// the bar; with 3 items the bar is 79 wide and the tray 70.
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
				// The toggle is unchecked immediately, so it behaves like a plain button. With no
				// filter it opens the search popup for this data point; with a filter it removes
				// that filter from the overlay.
				_setFilterButton.IsChecked = false;

				if (_parentMarker.Filter == null)
				{
					_renderingSystem.OpenDataValueSearchPopup(this, _value.DataPoint);
				}
				else
				{
					_renderingSystem.Overlay.RemoveFilterForDataPoint(_parentMarker.Filter.DataPoint);
				}

				e.Handled = true;
			});
		}

		public void Show()
		{
			if (!_isPinned)
			{
				// Only an unpinned popup is repositioned. Its bottom edge sits at the top of the
				// marker's line and it is centred on the marker, clamped at zero: a marker middle
				// of 30 and a width of 100 give left 0, not -20.
				Canvas.SetTop(this, _renderingSystem.ConvertLineIndexToCanvasVerticalOffset(_lineIndex) - DesiredSize.Height);
				Canvas.SetLeft(this, Math.Max(_markerMiddleX - (DesiredSize.Width / 2), 0));
				// A z index of 99999 keeps the popup above overlay elements with lower z indexes.
				Panel.SetZIndex(this, 99999);
			}

			// Each Show adds the popup to the overlay and Hide removes it again, so the two calls
			// are expected to alternate.
			_renderingSystem.Overlay.Children.Add(this);
			Visibility = System.Windows.Visibility.Visible;
		}

		public void Hide()
		{
			// Hiding also unregisters the popup from its marker and drops any retained state, so a
			// hidden pinned popup is not restored later.
			Visibility = System.Windows.Visibility.Hidden;
			_renderingSystem.Overlay.Children.Remove(this);
			_parentMarker.ClosePopup(this);

			if (_retainedState != null)
			{
				_renderingSystem.RetainedState.DataPointValuePopupRetainedState.Remove(_retainedState);
			}
		}

		private void createCustomPayloadContent(RdiCustomDataTypePayload payload)
		{
			// The viewer is chosen by the payload's handler id and is given the current foreground
			// and background colours.
			var content = _renderingSystem.GetDataViewerForDataType(payload.RdiDataTypeHandlerId).CreateViewingPane(
				payload.CustomData,
				_renderingSystem.ForegroundColor,
				_renderingSystem.BackgroundColor);

			_valueBorder.Child = content;
		}

		private void createInnerLabel(RdiDataPointValue value)
		{
			var label = new Label
			{
				FontFamily = new FontFamily("Segoe UI"),
				FontSize = _fontSize,
				Background = new SolidColorBrush(_backgroundColor.ToWpfColor()),
				Padding = new Thickness(2),
				VerticalContentAlignment = VerticalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = HorizontalAlignment.Center,
				HorizontalContentAlignment = HorizontalAlignment.Center,
			};

			var stringValue = getLabelValue(value);
			// Underscores are doubled because a WPF Label treats a single underscore as an
			// access-key marker.
			stringValue = stringValue.Replace("_", "__");

			// Missing or null values are shown in italic with a colour tinted toward the
			// background.
			if (value.Value == null || value.DataType == RdiDataReferenceDataType.Unavailable)
			{
				label.Foreground = new SolidColorBrush(_foregroundColor.Tint(_backgroundColor, 50).ToWpfColor());
				label.FontStyle = FontStyles.Italic;
			}
			else
			{
				label.FontStyle = FontStyles.Normal;
				label.Foreground = new SolidColorBrush(_foregroundColor.ToWpfColor());
			}

			label.Content = stringValue;
			// Measured with unbounded space so the label takes its natural text size, which
			// SetVisibleDetails then uses to size the border.
			label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			label.Arrange(new Rect(label.DesiredSize));

			_valueBorder.Child = label;
		}

		public void PinAndStartDrag()
		{
			// Pinning first creates the retained state that OnPopupPositionChanged updates during
			// the drag.
			SetPinStatus(true);
			_dragAction.StartDragAction();
		}

		private static string truncateRdiString(string value)
		{
			if (value.Length > MaxStringLengthInUI)
			{
				return value.Substring(0, MaxStringLengthInUI - 4) + " ...";
			}
			
			return value;
		}

		private static string getLabelValue(RdiDataPointValue value)
		{
			// Unavailable values show "(no data)"; other values show their string form, truncated
			// to MaxStringLengthInUI.
			if (value.DataType == RdiDataReferenceDataType.Unavailable)
			 return "(no data)";

			return truncateRdiString(value.Value.ToStringWithNullTolerance("(null)"));
		}

		public void SetPinStatus(bool isPinned)
		{
			// Sets both the field and the pin button; the tray's PinStatusChanged callback also
			// routes back into this method.
			_toolBarTray.PinButton.IsChecked = _isPinned = isPinned;

			if (isPinned)
			{
				// Push to background
				_parentMarker.DetachPopup(this);

				// Retained state is created only once, from the current canvas position, and
				// registered so the pin can be restored through ApplyRetainedState. State passed
				// to ApplyRetainedState already exists, so it is not added twice.
				if (_retainedState == null)
				{
					_retainedState = new RdiDataPointValuePopupRetainedState();

					_retainedState.Left = Canvas.GetLeft(this);
					_retainedState.Top = Canvas.GetTop(this);
					_retainedState.Id = _parentMarker.DataPointId;

					_renderingSystem.RetainedState.DataPointValuePopupRetainedState.Add(_retainedState);
				}

				updateConnectingLine();
				return;
			}

			// Unpinning removes the connecting line, then hides the popup, which also drops its
			// retained state.
			updateConnectingLine();
			Hide();
		}

		protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				base.OnMouseMove(e);

				if (RdiDragAction.DragInProgress)
				{
					return;
				}

				// Pressing the left button over the popup pins it and starts a drag, so even an
				// unpinned hover popup can be pulled away and kept.
				if (_renderingSystem.IsLeftMousButtonPressed(e))
				{
					// Automatically pin if the popup is holding the mouse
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

				//If we're not pinned and the mouse has left the popup, hide the popup
				if (_isPinned) return;

				_isPinned = false;
				updateConnectingLine();
				Hide();
				e.Handled = true;
			});
		}

		private void updateConnectingLine()
		{
			// The line exists only while the popup is pinned; it is added to the overlay once, and
			// after that only its endpoints move.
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
					ConnectingLine = new Line
					{
						Stroke = new SolidColorBrush(_renderingSystem.ForegroundColor.ToWpfColor()),
						StrokeThickness = 1,
						StrokeDashArray = new DoubleCollection { 1, 2 },
						Tag = new ConnectingLineTag()
					};

					_renderingSystem.Overlay.Children.Add(ConnectingLine);
					ConnectingLine.Visibility = Visibility.Visible;
				}

				// The line runs from a point just inside the marker's top-left corner (+5, +2) to
				// the popup's centre.
				ConnectingLine.X1 = Canvas.GetLeft(_parentMarker) + 5;
				ConnectingLine.X2 = Canvas.GetLeft(this) + (DesiredSize.Width / 2);
				ConnectingLine.Y1 = Canvas.GetTop(_parentMarker) + 2;
				ConnectingLine.Y2 = Canvas.GetTop(this) + (DesiredSize.Height / 2);
			}
		}

		public void OnPopupPositionChanged(Point newPosition)
		{
			// Called by the drag action with the popup's new top-left corner; the position is
			// recorded so the popup can be restored at that spot.
			_retainedState.Left = newPosition.X;
			_retainedState.Top = newPosition.Y;

			updateConnectingLine();
		}

		public void ApplyRetainedState(RdiDataPointValuePopupRetainedState retainedState)
		{
			// Reusing the stored object means SetPinStatus doesn't register a second retained
			// state.
			_retainedState = retainedState;
			SetPinStatus(true);

			// The position is applied after pinning, so the line is redrawn here; the line drawn
			// inside SetPinStatus used the old position.
			Canvas.SetLeft(this, _retainedState.Left);
			Canvas.SetTop(this, _retainedState.Top);

			updateConnectingLine();
		}

		public void SetOffscreenState(bool isOffscreen)
		{
			// Hides or shows the popup and its line together, without removing either from the
			// overlay or changing the pin state, unlike Hide.
			if (isOffscreen)
			{
				Visibility = Visibility.Hidden;
				if (ConnectingLine != null)
				{
					ConnectingLine.Visibility = Visibility.Hidden;
				}
			}
			else
			{
				Visibility = Visibility.Visible;
				if (ConnectingLine != null)
				{
					ConnectingLine.Visibility = Visibility.Visible;
				}
			}
		}
	}
}
