/*
 * Builds and manages a WPF popup that shows details for one control-flow marker line: a toolbar,
 * the execution time, the execution point, and a grid of recorded data values. SetVisibleDetails
 * must run first, because it creates the toolbar and arrow image that later pin, drag and hide
 * calls use. It is also called again to rebuild everything when the located-values setting
 * changes. A popup closes when the mouse leaves unless it is pinned. Pinning detaches it from its
 * marker, records its position in the rendering system's retained state, and draws a dashed
 * connecting line back to the marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Settings;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Settings;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.VSAddIn.WpfUI;
using ContentControl = System.Windows.Controls.ContentControl;
using DataGridCell = System.Windows.Controls.DataGridCell;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
	/// <summary>
	/// A canvas that hosts the bordered content panel and the arrow image pointing back at the
	/// marker line; the canvas itself is kept larger than the border so the arrow fits in the
	/// margin.
	/// </summary>
	public class RdiControlFlowPopup : Canvas, IRdiRenderableElement, IRdiOverlayPopup
	{
		private static readonly object _void = new Void();
		private readonly Brush _foregroundBrush;
		private readonly StackPanel _contentPanel;
		private readonly Border _border;
		private readonly RdiRenderingSystem _renderingSystem;
		/// <summary>
		/// Fractions of a line height that give the point where the arrow starts; for example, with
		/// a 16-pixel line height the arrow starts at (4, 8).
		/// </summary>
		private const double _markerOffsetX = 0.25;
		private const double _markerOffsetY = 0.5;
		private readonly RdiScopeFrame _frame;
		private Image _topLeftArrow;
		private readonly RdiControlFlowMarker _parentMarker;
		private RdiToolBarTray _toolBarTray;
		private readonly RdiDragAction _dragAction;
		private bool _isPinned;
		/// <summary>
		/// Created on first pin, or supplied by ApplyRetainedState; the drag callback writes
		/// positions into it, so it must exist before a drag starts.
		/// </summary>
		private RdiControlFlowPopupRetainedState _retainedState;
		private RdiControlFlowLineDetails _details;
		/// <summary>
		/// Holds the unfiltered values so the popup can be rebuilt when the located-values toggle
		/// changes.
		/// </summary>
		private IEnumerable<RdiDataPointValue> _dataValues;
		private ToggleButton _includeLocatedValuesButton;
		/// <summary>
		/// True when the popup opens upward because it would not fit below its line; this affects
		/// arrow placement and the mouse hide zone.
		/// </summary>
		private bool _isInverted;

		/// <summary>
		/// Arrow images are cached per background colour and shared by all popups, so the first
		/// popup drawn for a colour sets the arrow used for it afterwards.
		/// </summary>
		private static readonly Dictionary<LightweightColor, DrawingImage> _downwardArrowImageByBackgroundColor = new Dictionary<LightweightColor, DrawingImage>();
		private static readonly Dictionary<LightweightColor, DrawingImage> _upwardArrowImageByBackgroundColor = new Dictionary<LightweightColor, DrawingImage>();

		public RdiControlFlowPopup(RdiRenderingSystem renderingSystem, RdiControlFlowMarker parentMarker, RdiScopeFrame frame, int lineIndex, double left)
		{
			// Starts hidden; the rendering system decides when to show it.
			Visibility = Visibility.Hidden;
			this._frame = frame;
			this._parentMarker = parentMarker;
			this._renderingSystem = renderingSystem;

			_dragAction = new RdiDragAction(this, renderingSystem) {OnPositionChanged = OnPopupPositionChanged};

			// A fully transparent brush rather than no background keeps the whole canvas,
			// including the margin around the border, hit-testable for the mouse move and leave
			// handling.
			Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

			_foregroundBrush = new SolidColorBrush(_renderingSystem.ForegroundColor.ToWpfColor());
			
			_border = new Border
			{
				BorderThickness = new Thickness(2),
				BorderBrush = new SolidColorBrush(_renderingSystem.ForegroundColor.Tint(_renderingSystem.BackgroundColor, 50).ToWpfColor()),
				Background = new SolidColorBrush(_renderingSystem.BackgroundColor.ToWpfColor()),
				Padding = new Thickness(4),
				Cursor = System.Windows.Input.Cursors.Arrow
			};

			LineIndex = lineIndex;
			Left = left;

			_contentPanel = new StackPanel();
			_border.Child = _contentPanel;
			Children.Add(_border);

			SetZIndex(_border, -10);
			// The border sits below the arrow image (-10 versus -5), and the popup itself sits
			// above other overlay elements.
			SetZIndex(this, 99999);

			Cursor = System.Windows.Input.Cursors.Arrow;
		}

		/// <summary>
		/// Draws a filled wedge from the marker point to the border corner: with LineHeight 16 it
		/// strokes from (4,8) to (16,32), moves unstroked around the corner via (18,32), (18,18),
		/// (32,18) and (32,16), then strokes back to (4,8). The transparent 16x16 rectangle adds no
		/// visible ink.
		/// </summary>
		DrawingImage drawArrow(Brush brush, bool invertVertically)
		{
			var geometryWidth = _renderingSystem.LineHeight;
			var geometryPlusOverhangHeight = _renderingSystem.LineHeight * 2;

			var backgroundBrush = new SolidColorBrush(_renderingSystem.BackgroundColor.ToWpfColor());
			backgroundBrush.Freeze();

			var pathArrow = new PathGeometry();
			var pathBG = new RectangleGeometry(new Rect(0, 0, geometryWidth, geometryWidth));
			var transparentBrush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

			var selectionBG = new GeometryDrawing(transparentBrush, new Pen(transparentBrush, 1.0), pathBG);

			var figure = new PathFigure();

			var startX = _renderingSystem.LineHeight * _markerOffsetX;
			var startY = _renderingSystem.LineHeight * _markerOffsetY;
			figure.StartPoint = new Point(startX, startY);
			figure.Segments.Add(new LineSegment(new Point(geometryWidth, geometryPlusOverhangHeight), true));
			figure.Segments.Add(new LineSegment(new Point(geometryWidth + 2, geometryPlusOverhangHeight), false));
			figure.Segments.Add(new LineSegment(new Point(geometryWidth + 2, geometryWidth + 2), false));
			figure.Segments.Add(new LineSegment(new Point(geometryPlusOverhangHeight, geometryWidth + 2), false));
			figure.Segments.Add(new LineSegment(new Point(geometryPlusOverhangHeight, geometryWidth), false));
			figure.Segments.Add(new LineSegment(new Point(startX, startY), true));
			pathArrow.Figures.Add(figure);

			var pathArrowDrawing = new GeometryDrawing(backgroundBrush, new Pen(brush, 2), pathArrow);
			pathArrowDrawing.Freeze();

			var group = new DrawingGroup();

			group.Children.Add(pathArrowDrawing);
			group.Children.Add(selectionBG);

			// Flipping with scale -1 and then shifting by twice the line height maps y to 32 - y
			// (for LineHeight 16), so the wedge points up from the bottom-left corner instead.
			if (invertVertically)
			{
				var transformGroup = new TransformGroup();
				transformGroup.Children.Add(new ScaleTransform(1, -1));
				transformGroup.Children.Add(new TranslateTransform(0, geometryPlusOverhangHeight));
				transformGroup.Freeze();

				group.Transform = transformGroup;
			}

			group.Freeze();

			return new DrawingImage(group);
		}
		
		/// <summary>
		/// Consolas is tried first, with Courier New as the fallback; only the horizontal padding
		/// varies between callers.
		/// </summary>
		static Label createLabel(Brush foregroundBrush, string content, float leftPadding = 0f, float rightPadding = 0f)
			=> new Label
			{
				Content = content,
				Padding = new Thickness(leftPadding, 2, rightPadding, 2),
				Foreground = foregroundBrush,
				FontFamily = new FontFamily("Consolas;Courier New"),
				FontSize = 12
			};

		/// <summary>
		/// Rebuilds the whole content from scratch and resizes the popup to fit. When located
		/// values are excluded, only values the presentable frame reports as dislocated are kept.
		/// </summary>
		public void SetVisibleDetails(RdiControlFlowLineDetails details, IEnumerable<RdiDataPointValue> dataValues)
		{
			this._details = details;
			this._dataValues = dataValues;

			if (!IncludeLocatedValues)
				dataValues = dataValues.Where(d => _renderingSystem.Overlay.PresentableFrame.DataPointIsDislocated(d));
			
			// Clearing first lets this method be called repeatedly, for example from
			// SetIncludeLocatedValuesState, without duplicating rows.
			_contentPanel.Children.Clear();

			addToolbar();
			AddExecutionTime(_contentPanel, details.ExecutionTime, _renderingSystem);
			addLogPosition(details.LogPosition);
			
			if (dataValues.Any())
			{
				addSeparator();
				addDataValues(dataValues);
			}

			// Measuring with unbounded space gives the panel's natural size, which then drives the
			// canvas size.
			_contentPanel.Measure(new Size(double.MaxValue, double.MaxValue));
			_contentPanel.Arrange(new Rect(_contentPanel.DesiredSize));

			// The extra 1.5 line heights leave room for the border's one-line-height offset at the
			// top-left, where the arrow is drawn, plus some slack.
			Width = _contentPanel.DesiredSize.Width + _renderingSystem.LineHeight * 1.5;
			Height = _contentPanel.DesiredSize.Height + _renderingSystem.LineHeight * 1.5;

			Measure(new Size(Width, Height));
			Arrange(new Rect(DesiredSize));

			SetLeft(_border, _renderingSystem.LineHeight);
			SetTop(_border, _renderingSystem.LineHeight);

			_topLeftArrow = new Image();

			DrawingImage arrow;

			_isInverted = shouldRenderUpwardFromTargetLine();

			if (_isInverted)
			{
				// Shifts the popup up by its own height so it sits above the target line.
				VerticalOffset = -Height;
				arrow = _upwardArrowImageByBackgroundColor.TryGet(_renderingSystem.BackgroundColor);

				if (arrow == null)
					arrow = _upwardArrowImageByBackgroundColor[_renderingSystem.BackgroundColor] = drawArrow(_border.BorderBrush, true);
			}
			else
			{
				arrow = _downwardArrowImageByBackgroundColor.TryGet(_renderingSystem.BackgroundColor);

				if (arrow == null)
					arrow = _downwardArrowImageByBackgroundColor[_renderingSystem.BackgroundColor] = drawArrow(_border.BorderBrush, false);
			}

			if (Children.Contains(_topLeftArrow))
				Children.Remove(_topLeftArrow);

			_topLeftArrow.Source = arrow;

			Children.Add(_topLeftArrow);

			SetLeft(_topLeftArrow, 0);
			// When inverted, the arrow image goes at the bottom-left; the -1 keeps it overlapping
			// the border edge.
			SetTop(_topLeftArrow, _isInverted ? Height - _renderingSystem.LineHeight - 1 : 0);
			SetZIndex(_topLeftArrow, -5);
		}

		/// <summary>
		/// Opens upward when the popup would run past the bottom of the viewport: a marker top of
		/// 500, height 150 and viewport height 600 gives 650 &gt; 600, so it is inverted.
		/// </summary>
		bool shouldRenderUpwardFromTargetLine()
		{
			var parentMarkerTop = _renderingSystem.ConvertLineIndexToVisibleViewportTop(LineIndex);
			return parentMarkerTop + Height > _renderingSystem.VisibleViewportHeight;
		}
		
		void addSeparator()
		{
			var separator = new Separator();
			separator.Style = (Style) this.FindResource(ToolBar.SeparatorStyleKey);
			separator.Height = 1.5;
			separator.Margin = new Thickness(0, 5, 0, 5);
			separator.Foreground = _foregroundBrush;
			
			_contentPanel.Children.Add(separator);
		}

		void addLogPosition(ulong logPosition)
		{
			var executionPointLabel = createLabel(_foregroundBrush, "Execution Point", 0, rightPadding: 8);
			var logPositionLabel = createLabel(_foregroundBrush, logPosition.ToString("N0"), leftPadding: 8);
			logPositionLabel.FontWeight = FontWeights.Bold;

			var panel = new StackPanel {Orientation = Orientation.Horizontal};

			panel.Children.Add(executionPointLabel);
			panel.Children.Add(logPositionLabel);

			_contentPanel.Children.Add(panel);
		}

		/// <summary>
		/// Creates a new toolbar on every rebuild and subscribes its pin event to SetPinStatus; the
		/// pin button mirrors the current pin state.
		/// </summary>
		void addToolbar()
		{
			_toolBarTray = new RdiToolBarTray(_renderingSystem);

			_toolBarTray.PinStatusChanged += SetPinStatus;
			_toolBarTray.PinButton.IsChecked = _isPinned;

			_includeLocatedValuesButton = new ToggleButton();
			_includeLocatedValuesButton.Content = new Image
			{
				Source = RdiOverlayDrawings.GetDataPointArrowMarker(_renderingSystem.ActiveMarkerColor)
			};

			_includeLocatedValuesButton.Tag = "Include located values";
			new RdiToolTip(_includeLocatedValuesButton, _renderingSystem) {ToolTip = "Include located values"};
			
			// IsChecked is set before the handlers are attached, so the initial state does not
			// trigger a settings write.
			_includeLocatedValuesButton.IsChecked = IncludeLocatedValues;
			_includeLocatedValuesButton.Checked += IncludeLocatedValuesButton_Checked;
			_includeLocatedValuesButton.Unchecked += IncludeLocatedValuesButton_Unchecked;

			_toolBarTray.Bar.Items.Add(_includeLocatedValuesButton);

			_toolBarTray.Adjust();
			
			_contentPanel.Children.Add(_toolBarTray);
		}

		/// <summary>
		/// The guard compares against the stored setting. Because SetIncludeLocatedValuesState sets
		/// IsChecked itself, this stops the resulting Checked event from writing and rebuilding a
		/// second time.
		/// </summary>
		void IncludeLocatedValuesButton_Checked(object sender, RoutedEventArgs e)
			=> ErrorHandler.DoWithErrorHandling(() =>
			{
				if (!IncludeLocatedValues)
					SetIncludeLocatedValuesState(true);
			});

		void IncludeLocatedValuesButton_Unchecked(object sender, RoutedEventArgs e)
			=> ErrorHandler.DoWithErrorHandling(() =>
			{
				if (IncludeLocatedValues)
					SetIncludeLocatedValuesState(false);
			});

		/// <summary>
		/// Read from client settings on every access, so all popups follow the same shared value.
		/// </summary>
		bool IncludeLocatedValues =>
			ServiceLocator.Get<ClientSettings>().RdiIncludeLocatedValuesInControlFlowPopups.Get();

		/// <summary>
		/// Persists the setting and then rebuilds the content using the details and values stored
		/// by the last SetVisibleDetails call, which must therefore already have run.
		/// </summary>
		public void SetIncludeLocatedValuesState(bool includeLocatedValues)
		{
			ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
				new TargetedSetting(ServiceLocator.Get<ClientSettings>().RdiIncludeLocatedValuesInControlFlowPopups, new SnapshotSettingsTarget(false)),
				includeLocatedValues);

			_includeLocatedValuesButton.IsChecked = includeLocatedValues;
			SetVisibleDetails(_details, _dataValues);
		}

		/// <summary>
		/// Acts as a toggle: an existing filter for the data point is removed and the button
		/// unchecked; otherwise the value search popup opens so a filter can be chosen. Marking the
		/// event handled stops it from travelling further up the element tree.
		/// </summary>
		void SetFilterButton_Click(object sender, RoutedEventArgs e)
			=> ErrorHandler.DoWithErrorHandling(() =>
			{
				var toggle = (ToggleButton) sender;
				var dataPoint = (RdiDataPoint) toggle.Tag;

				if (_renderingSystem.Overlay.PresentableFrame.DataPointFilters.Any(d => d.DataPoint == dataPoint.DurableId))
				{
					_renderingSystem.Overlay.RemoveFilterForDataPoint(dataPoint.DurableId);
					toggle.IsChecked = false;
				}
				else
					OpenDataValueSearchPopup((RdiDataPoint) toggle.Tag);

				e.Handled = true;
			});

		public void OpenDataValueSearchPopup(RdiDataPoint dataPoint)
		{
			_renderingSystem.OpenDataValueSearchPopup(this, dataPoint);
		}

		/// <summary>
		/// Builds a six-column auto-sized grid with one row per collapsed value. The columns hold
		/// the copy button, filter button, IL offset, reference type with optional navigation
		/// button, name, and value. Optional buttons leave their cells empty.
		/// </summary>
		void addDataValues(IEnumerable<RdiDataPointValue> dataValues)
		{
			var collapsedDataValues = collapseMethodCalls(dataValues);

			var valueTypeBrush = LightweightColor.Colors.Blue.Tint(_renderingSystem.ForegroundColor, 60).MakeVisibleOver(_renderingSystem.BackgroundColor).ToWpfColor();
			var grid = new Grid();

			for (var c = 0; c < 6; c++)
				grid.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Auto});

			var rowNumber = 0;

			foreach (var value in collapsedDataValues)
			{
				var rowDefinition = new RowDefinition {Height = GridLength.Auto};
				grid.RowDefinitions.Add(rowDefinition);

				ToggleButton setFilterButton = null;
				// A filter button appears only when the result value's data point has a marker
				// location in the current frame.
				if (value.ResultValue != null && _renderingSystem.Overlay.PresentableFrame.MarkerLocationByDataPoint.ContainsKey(value.ResultValue.DataPoint.DurableId))
				{
					setFilterButton = new ToggleButton();
					var image = new Image();

					var imageSource = RdiOverlayDrawings.GetFilterIcon(_renderingSystem.HighlightColor);
					image.Source = imageSource;
					image.Width = 12;
					image.Height = 12;
					setFilterButton.Content = image;

					setFilterButton.Click += SetFilterButton_Click;
					// Checked state reflects whether a filter for this data point is already
					// active.
					setFilterButton.IsChecked = _renderingSystem.Overlay.ActiveFilters.Any(f => f.DataPoint == value.ResultValue.DataPoint.DurableId);
					setFilterButton.Tag = value.ResultValue.DataPoint;

					new RdiToolTip(setFilterButton, _renderingSystem) {ToolTip = "Open filterable values for this data point"};

					setFilterButton.Width = image.Width + 8;
					setFilterButton.Height = image.Height + 8;
					setFilterButton.Background = Background;
					setFilterButton.Margin = new Thickness(0, 0, 8, 0);
					setFilterButton.VerticalAlignment = VerticalAlignment.Top;
				}

				Button copyToClipboardButton = null;
				if (value.ResultValue != null)
				{
					var copyToClipboardImage = new Image();
					copyToClipboardImage.Source = _renderingSystem.UseDarkColor ? RdiResources.CopyToClipboardDark : RdiResources.CopyToClipboardLight;
					copyToClipboardImage.Width = copyToClipboardImage.Height = 16;

					copyToClipboardButton = new Button();
					copyToClipboardButton.Content = copyToClipboardImage;
					copyToClipboardButton.Tag = value.PrimaryValue;
					copyToClipboardButton.Width = copyToClipboardImage.Width + 4;
					copyToClipboardButton.Height = copyToClipboardImage.Height + 4;
					copyToClipboardButton.Background = Background;
					copyToClipboardButton.Margin = new Thickness(0, 0, 4, 0);
					copyToClipboardButton.VerticalAlignment = VerticalAlignment.Top;

					copyToClipboardButton.Click += CopyToClipboardButton_Click;

					// Custom data payloads are copied as an image, so the tooltip says so.
					switch (value.ResultValue.Value)
					{
						case RdiCustomDataTypePayload _:
							new RdiToolTip(copyToClipboardButton, _renderingSystem) {ToolTip = "Copy value to clipboard (as image)"};
							break;
						default:
							new RdiToolTip(copyToClipboardButton, _renderingSystem) {ToolTip = "Copy value to clipboard"};
							break;
					}
				}

				// The offset is shown in upper-case hex; for example, offset 26 becomes "IL 0x1A".
				var ilOffsetLabel = "IL 0x" + value.PrimaryValue.DataPoint.ILOffset.ToString("x").ToUpper();
				var ilOffset = createLabel(_foregroundBrush, ilOffsetLabel, rightPadding: 5);
				ilOffset.Foreground = new SolidColorBrush(_renderingSystem.ForegroundColor.Tint(LightweightColor.Colors.Green, 70).ToWpfColor());

				var referenceType = createLabel(_foregroundBrush, mapDataValueReferenceType(value.PrimaryValue.DataPoint.Reference.Type), rightPadding: 5);

				var referenceTypePanel = new StackPanel();
				referenceTypePanel.Orientation = Orientation.Horizontal;
				referenceTypePanel.Children.Add(referenceType);

				// A forward navigation button is added only for method calls whose target frame is
				// known, meaning it is not Empty.
				if (value.NavigationValue.DataPoint.Reference.Type == RdiDataReferenceType.MethodCall)
				{
					var frameIdentifier = _frame.GetMethodCallTarget(value.NavigationValue.DataPoint.DurableId);

					if (frameIdentifier != RdiScopeFrameIdentifier.Empty)
					{
						var forwardNavigationButton = new RdiForwardNavigationButton(_renderingSystem, 0, 0, 0, 30);
						referenceTypePanel.Children.Add(forwardNavigationButton);

						var selectedFrame = _renderingSystem.Overlay.PresentableFrame.NavigationOriginFrame;

						// The button is highlighted when its target is the frame that navigation
						// started from, and that frame is not Empty.
						forwardNavigationButton.SetCallTargetFrame(frameIdentifier,
							frameIdentifier == selectedFrame && selectedFrame != RdiScopeFrameIdentifier.Empty ? _renderingSystem.HighlightColor : _renderingSystem.ActiveMarkerColor,
							value.NavigationValue.ErrorMessage);
					}
				}

				// WPF labels treat an underscore as an access-key marker, so doubling it shows
				// underscores in names literally.
				var name = createLabel(_foregroundBrush, value.PrimaryValue.Name.Replace("_", "__"), 10);
				name.FontWeight = FontWeights.Bold;

				UIElement valueControl;

				// Custom payloads are shown by the data viewer registered for their handler id
				// instead of as text.
				if (value.ResultValue != null && value.ResultValue.Value is RdiCustomDataTypePayload)
				{
					var payload = (RdiCustomDataTypePayload) value.ResultValue.Value;
					valueControl = _renderingSystem.GetDataViewerForDataType(payload.RdiDataTypeHandlerId).CreateViewingPane(payload.CustomData, _renderingSystem.ForegroundColor, _renderingSystem.BackgroundColor);
				}
				else
				{
					var valueLabel = createLabel(_foregroundBrush, " = " + value.RenderedValue);
					valueControl = valueLabel;

					// Missing results or null values are greyed and italic to set them apart from
					// real values.
					if (value.ResultValue == null || value.ResultValue.Value == null)
					{
						valueLabel.Foreground = new SolidColorBrush(_renderingSystem.ForegroundColor.Tint(_renderingSystem.BackgroundColor, 30).ToWpfColor());
						valueLabel.FontStyle = FontStyles.Italic;
					}
					else
						valueLabel.Foreground = new SolidColorBrush(valueTypeBrush);
				}

				if (copyToClipboardButton != null)
				{
					grid.Children.Add(copyToClipboardButton);
					Grid.SetColumn(copyToClipboardButton, 0);
					Grid.SetRow(copyToClipboardButton, rowNumber);
				}

				if (setFilterButton != null)
				{
					grid.Children.Add(setFilterButton);
					Grid.SetColumn(setFilterButton, 1);
					Grid.SetRow(setFilterButton, rowNumber);
				}

				grid.Children.Add(ilOffset);
				Grid.SetColumn(ilOffset, 2);
				Grid.SetRow(ilOffset, rowNumber);

				grid.Children.Add(referenceTypePanel);
				Grid.SetColumn(referenceTypePanel, 3);
				Grid.SetRow(referenceTypePanel, rowNumber);

				grid.Children.Add(name);
				Grid.SetColumn(name, 4);
				Grid.SetRow(name, rowNumber);

				grid.Children.Add(valueControl);
				Grid.SetColumn(valueControl, 5);
				Grid.SetRow(valueControl, rowNumber);

				rowNumber++;
			}

			_contentPanel.Children.Add(grid);
		}

		/// <summary>
		/// Pairs values for display. Values other than ParameterValue and MethodCall are paired
		/// with themselves. Each MethodCall is paired with the first ParameterValue at the same IL
		/// offset, or with null if there is none. ParameterValue entries appear only through such a
		/// match, so an unmatched one is dropped. The result is sorted by the navigation value's IL
		/// offset.
		/// </summary>
		private RdiCollapsedDataValuePair[] collapseMethodCalls(IEnumerable<RdiDataPointValue> dislocatedValues)
		{
			var result = new List<RdiCollapsedDataValuePair>(
				dislocatedValues
					.Where(v => v.DataPoint.Reference.Type != RdiDataReferenceType.ParameterValue && v.DataPoint.Reference.Type != RdiDataReferenceType.MethodCall)
					.Select(v => new RdiCollapsedDataValuePair(v, v)));

			foreach (var methodCall in dislocatedValues.Where(v => v.DataPoint.Reference.Type == RdiDataReferenceType.MethodCall))
			{
				var matchingReturnValue = dislocatedValues.FirstOrDefault(v => v.DataPoint.ILOffset == methodCall.DataPoint.ILOffset && v.DataPoint.Reference.Type == RdiDataReferenceType.ParameterValue);

				if (matchingReturnValue == null)
					result.Add(new RdiCollapsedDataValuePair(null, methodCall));
				else
					result.Add(new RdiCollapsedDataValuePair(matchingReturnValue, methodCall));
			}

			return result.OrderBy(v => v.NavigationValue.DataPoint.ILOffset).ToArray();
		}

		/// <summary>
		/// ParameterValue and MethodCall share a label because they are shown together as one
		/// collapsed row; unrecognised types get an empty label.
		/// </summary>
		string mapDataValueReferenceType(RdiDataReferenceType referenceType)
		{
			switch (referenceType)
			{
				case RdiDataReferenceType.ParameterValue:
				case RdiDataReferenceType.MethodCall:
					return "Method call";

				case RdiDataReferenceType.LocalAddress:
					return "Variable";

				case RdiDataReferenceType.ParameterAddress:
				case RdiDataReferenceType.ParameterReference:
					return "Parameter";

				case RdiDataReferenceType.FieldAddress:
					return "Field";

				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Public and static so other panels can add the same execution time row. The bar's maximum
		/// is the user's performance sensitivity setting, and longer times fill it completely.
		/// </summary>
		public static void AddExecutionTime(StackPanel contentPanel, uint executionTime, RdiRenderingSystem renderingSystem)
		{
			var foregroundBrush = new SolidColorBrush(renderingSystem.ForegroundColor.ToWpfColor());

			var executionTimeLabel = createLabel(foregroundBrush, "Execution Time", rightPadding: 8);

			var sensitivity = ServiceLocator.Get<ClientSettings>().MarkerPerformanceDisplaySensitivity.Get();
			var progressBar = new ProgressBar();
			progressBar.Orientation = Orientation.Horizontal;
			progressBar.Background = new SolidColorBrush(renderingSystem.BackgroundColor.ToWpfColor());
			progressBar.Foreground = new SolidColorBrush(LightweightColor.Colors.MediumYellow.ToWpfColor());
			progressBar.BorderBrush = foregroundBrush;
			progressBar.BorderThickness = new Thickness(0);
			progressBar.Width = 50;
			progressBar.Height = 10;
			progressBar.Minimum = 0;
			progressBar.Maximum = sensitivity;
			progressBar.Value = Math.Min(executionTime, sensitivity);

			var executionTimeBorder = new Border();
			executionTimeBorder.Child = progressBar;
			executionTimeBorder.BorderBrush = foregroundBrush;
			executionTimeBorder.BorderThickness = new Thickness(1);
			executionTimeBorder.Height = progressBar.Height + 2;

			Brush valueBrush;
			// Colour bands: red at or above the sensitivity, orange at or above a quarter of it
			// (the same 0.25 constant used for the arrow start), otherwise green. With sensitivity
			// 200, 250 is red, 60 is orange and 40 is green.
			if (executionTime >= sensitivity)
				valueBrush = new SolidColorBrush(LightweightColor.Colors.Red.MakeVisibleOver(renderingSystem.BackgroundColor).ToWpfColor());
			else if (executionTime >= sensitivity * _markerOffsetX)
				valueBrush = new SolidColorBrush(LightweightColor.Colors.Orange.MakeVisibleOver(renderingSystem.BackgroundColor).ToWpfColor());
			else
				valueBrush = new SolidColorBrush(LightweightColor.Colors.Green.MakeVisibleOver(renderingSystem.BackgroundColor).ToWpfColor());

			var executionTimeValueLabel = createLabel(valueBrush, executionTime.ToString("N0") + " ms", leftPadding: 8);
			executionTimeValueLabel.FontWeight = FontWeights.Bold;

			var panel = new StackPanel {Orientation = Orientation.Horizontal};

			panel.Children.Add(executionTimeLabel);
			panel.Children.Add(executionTimeBorder);
			panel.Children.Add(executionTimeValueLabel);

			contentPanel.Children.Add(panel);
		}

		/// <summary>
		/// While the popup is not pinned, it hides when the pointer moves into the narrow left
		/// strip outside the border (x below 0.35 line heights, about 5.6 pixels at LineHeight 16),
		/// beside the arrow. Pressing the left button pins the popup and starts a drag, and pinning
		/// happens first so retained state exists for the position callbacks.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
			=> ErrorHandler.DoWithErrorHandling(() =>
			{
				base.OnMouseMove(e);
				
				// Moves during an active drag are ignored so the popup neither hides nor restarts
				// the drag.
				if (RdiDragAction.DragInProgress)
					return;

				if (!_isPinned)
				{
					var pos = _renderingSystem.GetMousePosition(this);

					if (pos.X < _renderingSystem.LineHeight * 0.35 &&
						((!_isInverted && pos.Y > _renderingSystem.LineHeight) || (_isInverted && pos.Y < Height - _renderingSystem.LineHeight / 2)))
					{
						Hide();
						return;
					}
				}

				if (_renderingSystem.IsLeftMousButtonPressed(e))
				{
					SetPinStatus(true);
					_dragAction.StartDragAction();
				}
			});

		/// <summary>
		/// Unpinned popups close as soon as the pointer leaves; pinned ones stay open.
		/// </summary>
		protected override void OnMouseLeave(MouseEventArgs e)
			=> ErrorHandler.DoWithErrorHandling(() =>
			{
				base.OnMouseLeave(e);

				if (!_isPinned)
				{
					Hide();
					e.Handled = true;
				}
			});

		/// <summary>
		/// Requires SetVisibleDetails to have run, since it uses the toolbar and arrow image.
		/// Pinning detaches the popup from its marker and hides the arrow, because a dashed
		/// connecting line takes its place. Retained state is created and registered only once,
		/// recording the current position and the marker's id. Unpinning closes the popup.
		/// </summary>
		public void SetPinStatus(bool isPinned)
		{
			_toolBarTray.PinButton.IsChecked = _isPinned = isPinned;

			if (_isPinned)
			{
				_parentMarker.SetHighlightState(false);
				_parentMarker.DetachPopup(this);
				_topLeftArrow.Visibility = Visibility.Hidden;

				if (_retainedState == null)
				{
					_retainedState = new RdiControlFlowPopupRetainedState();
					_retainedState.Left = GetLeft(this);
					_retainedState.Top = GetTop(this);
					_retainedState.Id = this._parentMarker.Id;

					_renderingSystem.RetainedState.ControlFlowPopupRetainedState.Add(_retainedState);
				}

				updateConnectingLine();
			}
			else
				Hide();
		}

		/// <summary>
		/// Removing the retained state stops a closed popup from being restored later; clearing the
		/// pin flag before updateConnectingLine removes the dashed line.
		/// </summary>
		public void Hide()
		{
			Visibility = Visibility.Hidden;
			_renderingSystem.Overlay.RemoveControlFlowMarkerLabel(this);
			_parentMarker.ClosePopup(this);

			if (_retainedState != null)
				_renderingSystem.RetainedState.ControlFlowPopupRetainedState.Remove(_retainedState);

			_isPinned = false;
			updateConnectingLine();
		}

		public int LineIndex { get; private set; }

		public double Left { get; set; }

		public Line ConnectingLine { get; private set; }
		public bool VisibleByDefault => false;
		public int ZIndex => 20;

		/// <summary>
		/// Keeps the popup attached to the same source line after document edits shift line
		/// numbers.
		/// </summary>
		public void MapIndexes(DocumentLineMap map, DocumentLineColumnMap columnMap)
			=> LineIndex = map.GetUpdatedLineForLine(LineIndex);

		/// <summary>
		/// Set to minus the popup height when it opens upward.
		/// </summary>
		public double VerticalOffset { get; set; }

		/// <summary>
		/// The line lives in the overlay, not in this canvas, so it has to be removed from there
		/// explicitly when unpinned. It joins the centre of the marker to the centre of the popup
		/// and is dashed one pixel on, two off.
		/// </summary>
		void updateConnectingLine()
		{
			if (!_isPinned)
			{
				if (ConnectingLine != null)
				{
					_renderingSystem.Overlay.Children.Remove(ConnectingLine);
					ConnectingLine = null;
				}
			}
			else if (_isPinned)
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

				ConnectingLine.X1 = GetLeft(_parentMarker) + _parentMarker.DesiredSize.Width / 2;
				ConnectingLine.X2 = GetLeft(this) + Width / 2;

				ConnectingLine.Y1 = GetTop(_parentMarker) + _parentMarker.DesiredSize.Height / 2;
				ConnectingLine.Y2 = GetTop(this) + Height / 2;
			}
		}

		private void CopyToClipboardButton_Click(object sender, RoutedEventArgs e)
			=> ErrorHandler.DoWithErrorHandling(() =>
			{
				_renderingSystem.TryCopyDataValueToClipboard((RdiDataPointValue) ((Button) sender).Tag);
			});

		/// <summary>
		/// Called by the drag action; this relies on _retainedState existing, which the pin that
		/// precedes every drag ensures.
		/// </summary>
		public void OnPopupPositionChanged(Point newPosition)
		{
			_retainedState.Left = newPosition.X;
			_retainedState.Top = newPosition.Y;

			updateConnectingLine();
		}

		/// <summary>
		/// Assigning the state before SetPinStatus stops pinning from creating and registering a
		/// second retained state entry.
		/// </summary>
		public void ApplyRetainedState(RdiControlFlowPopupRetainedState retainedState)
		{
			_retainedState = retainedState;
			SetPinStatus(true);
			SetLeft(this, _retainedState.Left);
			SetTop(this, _retainedState.Top);

			updateConnectingLine();
		}

		/// <summary>
		/// Hides or shows the connecting line together with the popup so no dangling line is left
		/// when the popup is scrolled off screen.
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

		class Void
		{
			public override string ToString() => "(void)";
		}
	}
}
