/*
 * Builds a horizontal bordered strip in theme-inverted colours for stepping through the sibling
 * frames of one scope. It holds left and right cycle buttons, a "current / total" label that
 * requests a frame-selection popup, and optional buttons for the calling frame, resetting filters
 * and closing the overlay. The cycle buttons and the label never change the shown frame
 * themselves; they publish EventRouter events carrying 1-based frame numbers. The display changes
 * only when SetPosition runs, which also records the index in the rendering system's retained
 * state. A warning icon is built up front but enters the panel only when WarningMessage is set to
 * non-null.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.RuntimeDataInspection;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
	public class RdiFrameControls : System.Windows.Controls.Border, IRdiRenderableElement
	{
		private System.Windows.Controls.Label _selectedFrameLabel;
		private System.Windows.Controls.Button _leftButton;
		private System.Windows.Controls.Button _rightButton;
		private System.Windows.Controls.Button _navigateToCallingFrameButton;
		private int _currentIndex;
		private int _frameCount;
		private IList<RdiScopeFrame> _siblingFrames;
		private readonly System.Windows.Controls.StackPanel _internalPanel;
		private System.Windows.Controls.Image _warningImage;
		private System.Windows.Controls.Border _warningImageBorder;
		private readonly LightweightColor _backgroundColor;
		private LightweightColor _foregroundColor;
		private readonly bool _isTopLevelScope;
		private readonly RdiOverlay _overlay;
		private readonly RdiScopeFrame _frame;
		protected readonly RdiRenderingSystem RenderingSystem;

		public virtual double ElementHeight => RenderingSystem.LineHeight;

		public RdiFrameControls(RdiRenderingSystem renderingSystem, bool isTopLevelScope, int lineIndex, RdiOverlay overlay, RdiScopeFrame frame)
		{
			LineIndex = lineIndex;
			RenderingSystem = renderingSystem;
			_overlay = overlay;
			_isTopLevelScope = isTopLevelScope;
			_frame = frame;

			// A dark theme gives a black background and white otherwise; the inverted foreground
			// is used for text, borders and arrow drawings.
			_backgroundColor = renderingSystem.UseDarkColor ? LightweightColor.Colors.Black : LightweightColor.Colors.White;
			_foregroundColor = _backgroundColor.Invert();

			Background = new SolidColorBrush(_backgroundColor.ToWpfColor());
			Cursor = Cursors.Arrow;

			var foregroundBrush = new SolidColorBrush(_foregroundColor.ToWpfColor());
			BorderThickness = new Thickness(0.5);
			BorderBrush = foregroundBrush;

			_internalPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
			Child = _internalPanel;

			// The add order fixes the child indexes: left button 0, label 1, right button 2, and
			// the calling-frame button 3 when present. WarningMessage depends on these indexes
			// when it inserts the warning icon.
			addLeftButton();
			addFrameSelectionLabel(foregroundBrush);
			addRightButton();

			if (_frame.CalledByFrameId != RdiScopeFrameIdentifier.Empty)
			{
				addNavigateToCallingFrameButton();
			}

			// The non-short-circuit & evaluates both sides but gives the same result as &&: only a
			// top-level scope with at least one active filter gets the reset button.
			if (_overlay.ActiveFilters.Count > 0 & isTopLevelScope)
			{
				addFilterResetButton();
			}

			// The warning image copies _leftButton's border and background, so it must be built
			// after addLeftButton.
			addWarningImage();

			if (isTopLevelScope)
			{
				addCloseButton();
			}

			// Both _currentIndex and _frameCount start at 0, so both cycle arrows start inactive
			// until SetPosition supplies real values.
			updateCycleButtonState();
		}

		private void addRightButton()
		{
			_rightButton = AddButton();
			_rightButton.Click += CycleFrameButtonClicked;
			// CycleFrameButtonClicked adds this Tag to the current index: +1 for this button and
			// -1 for the left one.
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
			_selectedFrameLabel = new System.Windows.Controls.Label
			{
				Background = Background,
				Padding = new Thickness(3.0d, 0, 3.0d, 0),
				Foreground = foregroundBrush,
				VerticalAlignment = VerticalAlignment.Center
			};

			_selectedFrameLabel.Cursor = Cursors.Hand;

			System.Windows.Controls.Panel.SetZIndex(_selectedFrameLabel, 15);
			_selectedFrameLabel.Tag = "Click to choose frame";

			var selectedFrameToolTip = new RdiToolTip(_selectedFrameLabel, RenderingSystem)
			{
				ToolTip = "Click to choose frame"
			};

			_selectedFrameLabel.MouseLeftButtonDown += selectedFrameLabel_MouseLeftButtonDown;

			_internalPanel.Children.Add(_selectedFrameLabel);
		}

		private void addFilterResetButton()
		{
			var filterResetButton = AddButton();
			filterResetButton.Content = new System.Windows.Controls.Image { Source = RdiOverlayDrawings.GetFilterIcon(RenderingSystem.HighlightColor) };
			// The count > 1 test is the pluralising condition, so exactly one filter keeps the
			// singular wording.
			filterResetButton.Tag = _overlay.ActiveFilters.Count + " active filter".PluraliseWhere(_overlay.ActiveFilters.Count > 1) + ".  Click to reset";

			var selectedFrameToolTip = new RdiToolTip(filterResetButton, RenderingSystem)
			{
				ToolTip = _overlay.ActiveFilters.Count + " active filter".PluraliseWhere(_overlay.ActiveFilters.Count > 1) + ".  Click to reset"
			};

			filterResetButton.Cursor = Cursors.Hand;
			System.Windows.Controls.Panel.SetZIndex(filterResetButton, 15);

			filterResetButton.Click += filterButton_Click;
		}

		private void addCloseButton()
		{
			var closeButton = AddButton();
			closeButton.Cursor = Cursors.Hand;
			System.Windows.Controls.Panel.SetZIndex(closeButton, 15);
			closeButton.Tag = "Close RDI overlay";
			var closeToolTip = new RdiToolTip(closeButton, RenderingSystem)
			{
				ToolTip = "Close RDI overlay"
			};

			closeButton.Content = new System.Windows.Controls.Image { Source = RdiOverlayDrawings.GetCross(_foregroundColor) };

			closeButton.Click += CloseButton_Click;
			closeButton.Visibility = Visibility.Visible;
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			_overlay.CloseOverlay();
		}

		/// <summary>
		/// Each call appends the new button to the panel, so call order is the on-screen order. The
		/// IsMouseOver trigger applies this control's background and an arrow cursor on hover.
		/// Local values set by callers, such as a hand Cursor, outrank style trigger setters and
		/// therefore still win.
		/// </summary>
		public System.Windows.Controls.Button AddButton()
		{
			var button = new System.Windows.Controls.Button
			{
				Padding = new Thickness(3.0d),
				Foreground = new SolidColorBrush(_foregroundColor.ToWpfColor()),
				Background = Background,
				Height = ElementHeight
			};

			button.Style = new Style
			{
				Triggers =
				{
					new Trigger
					{
						Property = System.Windows.Controls.Border.IsMouseOverProperty, Value = true, Setters =
						{
							new Setter
							{ Property = BackgroundProperty, Value = Background },
							new Setter
							{ Property = CursorProperty, Value = Cursors.Arrow }
						}
					}
				}
			};

			_internalPanel.Children.Add(button);
			button.Measure(new Size(Double.MaxValue, Double.MaxValue));

			return button;
		}

		private void addNavigateToCallingFrameButton()
		{
			// The null check keeps this method from adding a second button. The field's null state
			// also tells WarningMessage whether index 3 is already taken.
			if (_navigateToCallingFrameButton == null)
			{
				_navigateToCallingFrameButton = AddButton();
				_navigateToCallingFrameButton.Content = new System.Windows.Controls.Image { Source = RdiOverlayDrawings.GetBackwardNavigationArrow(_foregroundColor) };

				_navigateToCallingFrameButton.Tag = "Go to calling frame";
				var navigateBackToolTip = new RdiToolTip(_navigateToCallingFrameButton, RenderingSystem)
				{
					ToolTip = "Go to calling frame"
				};

				_navigateToCallingFrameButton.Click += navigateToCallingFrameButton_Click;

				_navigateToCallingFrameButton.Cursor = Cursors.Hand;
				System.Windows.Controls.Panel.SetZIndex(_navigateToCallingFrameButton, 15);

				_navigateToCallingFrameButton.Visibility = Visibility.Visible;
			}
		}

		private void navigateToCallingFrameButton_Click(object sender, RoutedEventArgs e)
		{
			_overlay.NavigateToScopeFrame(_frame.CalledByFrameId);
		}

		private void selectedFrameLabel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			var windowHandle = RenderingSystem.GetParentWindowHandle(this);
			// The popup request carries this control's screen location, converted to a WinForms
			// point against the parent window, plus the 1-based current frame and the total count.
			EventRouter.Publish(new RdiFrameSelectionPopupRequestedEvent(RenderingSystem.GetLocationOnScreen(this).ToWinformsPoint(windowHandle), windowHandle, new RdiFrameSelectionPopupInfo(_overlay.DocumentFilePath, _frame.Scope.DurableId, _currentIndex + 1, _frameCount)));
		}

		private void addWarningImage()
		{
			_warningImageBorder = new System.Windows.Controls.Border();
			_warningImage = new System.Windows.Controls.Image { Source = RdiOverlayDrawings.GetWarningIcon() };
			_warningImage.MouseEnter += warningImage_MouseEnter;
			_warningImage.MouseLeave += warningImage_MouseLeave;
			_warningImageBorder.BorderThickness = _leftButton.BorderThickness;
			_warningImageBorder.BorderBrush = _leftButton.BorderBrush;
			_warningImageBorder.Background = _leftButton.Background;

			// The icon cell is a square with each side equal to ElementHeight, matching the button
			// heights.
			_warningImageBorder.Width = _warningImageBorder.Height = ElementHeight;
			_warningImageBorder.Child = _warningImage;

			_warningImage.Visibility = Visibility.Visible;
			_warningImageBorder.Visibility = Visibility.Visible;
		}

		private void warningImage_MouseLeave(object sender, MouseEventArgs e)
		{
			_overlay.WarningMessagePopup.Visibility = Visibility.Collapsed;
		}

		private void warningImage_MouseEnter(object sender, MouseEventArgs e)
		{
			_overlay.WarningMessagePopup.Visibility = Visibility.Visible;
		}

		public string WarningMessage
		{
			get
			{
				return _overlay.WarningMessagePopup.Message;
			}
			set
			{
				// Null removes the icon, and Remove does nothing if the icon is absent; the
				// popup's message is left as it was. Any non-null value, even an empty string,
				// updates the overlay-wide popup and shows the icon.
				if (value == null)
				{
					_internalPanel.Children.Remove(_warningImageBorder);
					return;
				}

				_overlay.WarningMessagePopup.Message = value;

				if (!_internalPanel.Children.Contains(_warningImageBorder))
				{
					// The icon is inserted once, either right after the right cycle button (index
					// 3) or after the calling-frame button (index 4), so it stays ahead of the
					// filter and close buttons.
					var offset = (_navigateToCallingFrameButton == null) ? 3 : 4;
					_internalPanel.Children.Insert(offset, _warningImageBorder);
				}
			}
		}

		private System.Windows.Size MeasureString(System.Windows.Controls.Label label, string str)
		{
			var formattedText = new System.Windows.Media.FormattedText(str, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(label.FontFamily, label.FontStyle, label.FontWeight, label.FontStretch), label.FontSize, System.Windows.Media.Brushes.Black, new NumberSubstitution(), System.Windows.Media.TextFormattingMode.Ideal);
			return new System.Windows.Size(formattedText.Width, formattedText.Height);
		}

		public void SetSiblingStatus(int frameCount, IList<RdiScopeFrame> siblingFrames)
		{
			_frameCount = frameCount;
			_siblingFrames = siblingFrames;

			// The label is sized for its widest text plus 3 px padding on each side. For example,
			// frameCount 12 measures "12 / 12", so "1 / 12" through "12 / 12" fit without
			// resizing. The label text and the arrows are refreshed only by SetPosition.
			_selectedFrameLabel.Width = MeasureString(_selectedFrameLabel, _frameCount + " / " + _frameCount).Width + 6.0d;
		}

		private void updateCycleButtonState()
		{
			// Focusable acts as the "can step" flag and drives the cursor and arrow colour. For
			// example, with 3 frames, index 0 leaves left inactive and index 2 leaves right
			// inactive. Clicks on inactive buttons still arrive and are filtered by
			// CycleFrameButtonClicked.
			_leftButton.Focusable = _currentIndex > 0;
			_rightButton.Focusable = _currentIndex < (_frameCount - 1);

			_leftButton.Cursor = _leftButton.Focusable ? Cursors.Hand : Cursors.Arrow;
			_rightButton.Cursor = _rightButton.Focusable ? Cursors.Hand : Cursors.Arrow;

			System.Windows.Controls.Panel.SetZIndex(_leftButton, 15);
			System.Windows.Controls.Panel.SetZIndex(_rightButton, 15);

			// Inactive arrows use the foreground tinted with the background at 80, so they stand
			// apart from the active colour.
			var inactiveArrowColor = _foregroundColor.Tint(_backgroundColor, 80);

			_leftButton.Content = new System.Windows.Controls.Image { Source = RdiOverlayDrawings.GetFrameCycleArrow(NavigationDirection.Backwards, _leftButton.Focusable ? _foregroundColor : inactiveArrowColor) };
			_rightButton.Content = new System.Windows.Controls.Image { Source = RdiOverlayDrawings.GetFrameCycleArrow(NavigationDirection.Forwards, _rightButton.Focusable ? _foregroundColor : inactiveArrowColor) };
		}

		public void CycleFrameButtonClicked(object sender, RoutedEventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				var direction = (int)((System.Windows.Controls.Button)sender).Tag;
				var newIndex = _currentIndex + direction;

				// A backward step from an index at or beyond the count snaps to the last frame.
				// For example, current 5 and count 3 give 4, which becomes 2.
				if (direction < 0 && newIndex >= _frameCount && _frameCount > 0)
				{
					newIndex = _frameCount - 1;
				}

				// This rejects steps past either end and every step when there are no frames.
				if ((newIndex < 0) || (newIndex >= _frameCount))
				{
					return;
				}

				// The event carries a 1-based frame number; the label and arrows update only when
				// SetPosition is later called.
				EventRouter.Publish(new RdiFrameSelectedByUserEvent(_overlay.DocumentFilePath, _frame.Scope.DurableId, newIndex + 1));
			});
		}

		private void filterButton_Click(object sender, RoutedEventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				_overlay.ResetFilters();
			});
		}

		public void Hide()
		{
			Visibility = Visibility.Collapsed;
		}

		public void SetPosition(int current, int? newFrameCount = null)
		{
			if (newFrameCount.HasValue)
			{
				_frameCount = newFrameCount.Value;
			}

			_currentIndex = current;
			// The index is remembered per scope DurableId, cast to uint, so current is expected to
			// be non-negative.
			RenderingSystem.RetainedState.SelectedFrameIndexByScope[_frame.Scope.DurableId] = (uint)current;

			// The label is 1-based: current 0 with 4 frames shows "1 / 4".
			_selectedFrameLabel.Content = (current + 1) + " / " + _frameCount;

			updateCycleButtonState();
			Visibility = Visibility.Visible;
		}

		public int FrameCount => _frameCount;
		public int LineIndex { get; private set; }
		public double Left { get; }
		public int CurrentIndex => _currentIndex;
		public bool VisibleByDefault => true;
		public IList<RdiScopeFrame> SiblingFrames => _siblingFrames;
		public bool IsTopLevelScope => _isTopLevelScope;
		public int ZIndex => 10;
		public double VerticalOffset => 0.0d;
		public System.Windows.Controls.Button RightButton => _rightButton;
		public System.Windows.Controls.Button LeftButton => _leftButton;
		public System.Windows.Controls.Label SelectedFrameLabel => _selectedFrameLabel;

		/// <summary>
		/// Only the line follows edits; Left has no setter and the column map is ignored.
		/// </summary>
		public void MapIndexes(DocumentLineMap map, DocumentLineColumnMap columnMap)
		{
			LineIndex = map.GetUpdatedLineForLine(LineIndex);
		}
	}
}
