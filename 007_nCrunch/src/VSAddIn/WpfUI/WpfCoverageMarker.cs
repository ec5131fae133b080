/*
 * Shows one editor line's coverage marker as an image on a canvas and handles the mouse over it.
 * ApplyMarkerDetails must run first: it stores the marker, the layout and the editor background.
 * drawMarker then picks colours and a style and takes the cached image from the drawing factory.
 * The top third of the marker stands for a scope's opening bracket and the bottom third for its
 * closing one; hovering there highlights the partner marker and requests a scope tooltip by event.
 * Elsewhere, hovering shows the line tooltip and clicking runs commands.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.VSAddIn.UI.CoveragePopupWindow;
using nCrunch.VSAddIn.WpfUI.CoverageMarkers;
using nCrunch.VSAddIn.WpfUI.Ext;
using Color = System.Windows.Media.Color;

namespace nCrunch.VSAddIn.WpfUI
{
	public class WpfCoverageMarker : Image
	{
		/// <summary>
		/// Zero-based editor line; commands receive it plus one.
		/// </summary>
		private readonly int _lineIndex;
		private CoverageMarker _marker;
		private readonly IMarkerDrawingFactory _drawingFactory;
		/// <summary>
		/// Editor background, used to keep marker colours visible and as the tint target.
		/// </summary>
		private LightweightColor _backgroundColor;
		private double _width;
		private double _height;
		private double _top;
		private FilePath _documentFilePath;
		/// <summary>
		/// Set while a scope tooltip info request is outstanding, so hovering does not publish
		/// repeats; it is cleared when ScopeToolTipInfoProvided arrives.
		/// </summary>
		private bool _rdiScopeToolTipInfoRequestInProgress;
		private IUIScaling _uiScaling;
		/// <summary>
		/// Resolved from the service locator on first use.
		/// </summary>
		public IUIScaling UiScaling => _uiScaling ?? (_uiScaling = ServiceLocator.Get<IUIScaling>());
		private readonly IWpfCoverageMarkerSettings _wpfCoverageMarkerSettings;
		private readonly IWpfCoverageMarkerFinder _wpfMarkerFinder;
		private ToolTipWindow _toolTipWindow;
		/// <summary>
		/// Marker last highlighted as the matching brace; it is redrawn unhighlighted when the
		/// pointer moves off the bracket or leaves.
		/// </summary>
		private WpfCoverageMarker _otherBrace;

		public WpfCoverageMarker(int lineIndex, IWpfCoverageMarkerSettings wpfCoverageMarkerSettings, IMarkerDrawingFactory markerDrawingFactory, IWpfCoverageMarkerFinder wpfMarkerFinder)
		{
			_wpfMarkerFinder = wpfMarkerFinder;
			_drawingFactory = markerDrawingFactory;
			_lineIndex = lineIndex;
			_wpfCoverageMarkerSettings = wpfCoverageMarkerSettings;
		}

		public void HideMarker()
		{
			Visibility = Visibility.Hidden;
		}

		public void ApplyMarkerDetails(CoverageMarker marker, Color backgroundColor, double top, double width, double height, FilePath documentFilePath)
		{
			_width = width;
			_height = height;
			_top = top;
			_backgroundColor = new LightweightColor(backgroundColor.A, backgroundColor.R, backgroundColor.G, backgroundColor.B);
			_documentFilePath = documentFilePath;
			_marker = marker;
			Redraw(scopeStartHighlighted: false, scopeEndHighlighted: false);
		}

		public void Redraw(bool scopeStartHighlighted, bool scopeEndHighlighted)
		{
			drawMarker(_width, _height, scopeStartHighlighted, scopeEndHighlighted);
		}

		public RdiScopeDurableId StartingScope => _marker.Fields.StartingScope;
		public RdiScopeDurableId EndingScope => _marker.Fields.EndingScope;

		public bool IsScopeStart => !_marker.Fields.StartingScope.IsNull;

		public bool IsScopeEnd => !_marker.Fields.EndingScope.IsNull;

		private bool ToolTipIsOpen => _toolTipWindow != null;

		private void drawMarker(double width, double height, bool scopeStartHighlighted, bool scopeEndHighlighted)
		{
			this.Visibility = Visibility.Visible;

			var baseColor = ensureColorIsVisible(_marker.Color);
			var secondaryColor = ensureColorIsVisible(_marker.SecondaryColor);
			// Tints the marker colour 50 toward the editor background, or toward its inverse while
			// the scope start is highlighted, so a highlighted bracket gets a different
			// background.
			var backgroundColor = baseColor.Tint(scopeStartHighlighted ? _backgroundColor.Invert() : _backgroundColor, 50);

			LightweightColor endBackgroundColor;
			{
				// The closing bracket has its own colour, treated the same way using the end
				// highlight.
				var scopeEndColor = ensureColorIsVisible(_marker.Fields.ScopeCloseBraceColor);
				endBackgroundColor = scopeEndColor.Tint(scopeEndHighlighted ? _backgroundColor.Invert() : _backgroundColor, 50);
			}

			CoverageMarkerStyle style;
			// Style precedence is entered tests first (the ignored variant if any entering test is
			// ignored), then covering exceptions, then the user's configured style.
			if (_marker.EnteringTests.Any())
				style = _marker.EnteringTests.Any(e => e.IsIgnored) ? CoverageMarkerStyle.EnteredButIgnoredTest : CoverageMarkerStyle.EnteredTest;
			else if (_marker.CoveringExceptions.Any())
				style = CoverageMarkerStyle.Exception;
			else
				style = _wpfCoverageMarkerSettings.MarkerStyle;

			var spec = new MarkerDrawingSpecification(
				style,
				IsScopeStart,
				IsScopeEnd,
				height,
				width,
				baseColor,
				secondaryColor,
				backgroundColor,
				endBackgroundColor
				);

			// An equal specification returns the factory's cached image instead of a new drawing.
			var drawing = _drawingFactory.GetDrawingBySpecification(spec);
			Source = drawing.Image;
			Canvas.SetLeft(this, 1);
			Canvas.SetTop(this, _top);
		}

		private LightweightColor ensureColorIsVisible(LightweightColor color)
		{
			// Inverts the colour only when the setting is on and the colour would not show over
			// the editor background.
			if (_wpfCoverageMarkerSettings.AutoAdjustMarkerColors && color.IsInvisibleOver(_backgroundColor))
				color = color.Invert();
			return color;
		}

		private void requestRdiScopeFrameForScope(RdiScopeDurableId scopeId, bool isAggregation)
		{
			// Each request carries a fresh Guid and the current screen cursor position.
			EventRouter.Publish(new RdiScopeFrameRequestedUsingScopeEvent(isAggregation, _documentFilePath, scopeId, System.Windows.Forms.Cursor.Position, Guid.NewGuid()));
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);

			ErrorHandler.DoWithErrorHandling(() =>
			{
				// Only the left and right buttons act, but the event is marked handled for every
				// button.
				if (e.ChangedButton != MouseButton.Left && e.ChangedButton != MouseButton.Right)
					return;

				// A click made while the right button is held sends the request with isAggregation
				// set.
				var isAggregation = e.RightButton == MouseButtonState.Pressed;
				var positionInMarker = e.GetPosition(this).Y;

				// The two bracket zones cannot overlap, so at most one scope request is made;
				// outside them the click runs the marker's default command.
				if (MouseCoversScopeStartBracket(positionInMarker))
				{
					requestRdiScopeFrameForScope(StartingScope, isAggregation);
					return;
				}

				if (MouseCoversScopeEndBracket(positionInMarker))
				{
					requestRdiScopeFrameForScope(EndingScope, isAggregation);
					return;
				}

				// The line number is passed one-based, with the parent window handle attached.
				var commandContext = _marker
					.CreateCommandContext(System.Windows.Forms.Cursor.Position, _lineIndex + 1, _documentFilePath)
					.WithObject(this.GetParentWindowHandle());

				ServiceLocator.Get<IContextualCommandController>().ExecuteDefaultCommand(commandContext);
			});

			e.Handled = true;
		}

		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);
			// Runs the leave handling first, which closes any tooltip and clears highlights and
			// the hand cursor before a menu opens.
			OnMouseLeave(e);

			ErrorHandler.DoWithErrorHandling(() =>
			{
				if (e.ChangedButton != MouseButton.Right)
					return;

				var positionInMarker = e.GetPosition(this).Y;
				// Right-clicks on a bracket were already handled on mouse down, so no menu opens
				// there.
				if (MouseCoversScopeStartBracket(positionInMarker) || MouseCoversScopeEndBracket(positionInMarker))
					return;

				var parentWindow = this.GetParentWindowHandle();

				var commandContext = _marker
					.CreateCommandContext(System.Windows.Forms.Cursor.Position, _lineIndex + 1, _documentFilePath)
					.WithObject(parentWindow);

				ContextMenuHelper.OpenContextMenu(commandContext, UiScaling.GetScalingFactor(parentWindow));
			});
			e.Handled = true;
		}

		public void ScopeToolTipInfoProvided(RdiScopeToolTipInfoProvidedEvent e)
		{
			// The flag is cleared even when nothing is shown; the answer is dropped if the pointer
			// has left or no tests apply.
			_rdiScopeToolTipInfoRequestInProgress = false;
			if (!this.IsMouseOver || e.ToolTipInfo == null || e.ToolTipInfo.ApplicableTestCount == 0)
				return;

			openToolTipWindow(MarkerToolTipType.ScopeCodeCoverageSummary, e.ToolTipInfo);
		}

		private void ensureScopeToolTipIsVisible(RdiScopeDurableId scopeId)
		{
			// An open tooltip for the same scope is kept; any other tooltip is replaced.
			if (ToolTipIsOpen)
			{
				var scopeTooltip = _toolTipWindow as ScopeToolTipWindow;
				if (scopeTooltip != null && scopeTooltip.ScopeId == scopeId)
					return;

				closeToolTip();
			}

			if (_rdiScopeToolTipInfoRequestInProgress)
				return;

			_rdiScopeToolTipInfoRequestInProgress = true;
			EventRouter.Publish(new RdiScopeToolTipInfoRequestedEvent(_documentFilePath, _lineIndex, scopeId));
		}

		private bool MouseCoversScopeStartBracket(double mouseY)
		{
			// Top third: for ActualHeight 18, that means y below 6.
			return IsScopeStart && mouseY < ActualHeight / 3;
		}
		private bool MouseCoversScopeEndBracket(double mouseY)
		{
			// Bottom third: for ActualHeight 18, that means y above 12.06.
			return IsScopeEnd && mouseY > ActualHeight * 0.67;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				if (CoveragePopup.PopupWindowIsOpen)
					return;

				Mouse.OverrideCursor = Cursors.Hand;

				var posInMarker = Mouse.GetPosition(this);

				if (MouseCoversScopeStartBracket(posInMarker.Y))
				{
					_otherBrace = _wpfMarkerFinder.FindMatchingScopeEndMarker(StartingScope);

					// The finder can return this marker when a scope opens and closes on the same
					// line, so both halves are highlighted here; a null result just skips the
					// partner redraw.
					if (_otherBrace == this)
						Redraw(scopeStartHighlighted: true, scopeEndHighlighted: true);
					else
					{
						Redraw(scopeStartHighlighted: true, scopeEndHighlighted: false);
						_otherBrace?.Redraw(scopeStartHighlighted: false, scopeEndHighlighted: true);
					}

					ensureScopeToolTipIsVisible(StartingScope);
					return;
				}

				if (MouseCoversScopeEndBracket(posInMarker.Y))
				{
					_otherBrace = _wpfMarkerFinder.FindMatchingScopeStartMarker(EndingScope);

					if (_otherBrace == this)
						Redraw(scopeStartHighlighted: true, scopeEndHighlighted: true);
					else
					{
						Redraw(scopeStartHighlighted: false, scopeEndHighlighted: true);
						_otherBrace?.Redraw(scopeStartHighlighted: true, scopeEndHighlighted: false);
					}

					ensureScopeToolTipIsVisible(EndingScope);
					return;
				}

				// Outside both brackets, this clears all highlights and swaps a scope tooltip for
				// the line tooltip, leaving an already open line tooltip in place.
				Redraw(scopeStartHighlighted: false, scopeEndHighlighted: false);
				_otherBrace?.Redraw(scopeStartHighlighted: false, scopeEndHighlighted: false);

				if (ToolTipIsOpen && _toolTipWindow is ScopeToolTipWindow)
					closeToolTip();

				if (!ToolTipIsOpen)
				{
					var specification = new MarkerToolTipSpecification(_marker);
					openToolTipWindow(specification.ToolTipType, specification);
				}
			});
		}

		private void closeToolTip()
		{
			// With no tooltip open, this only clears the field.
			_toolTipWindow?.CloseToolTip();
			_toolTipWindow = null;
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				Mouse.OverrideCursor = null;
				closeToolTip();
				Redraw(scopeStartHighlighted: false, scopeEndHighlighted: false);
				_otherBrace?.Redraw(scopeStartHighlighted: false, scopeEndHighlighted: false);
			});
		}

		private void openToolTipWindow(MarkerToolTipType toolTipType, object toolTipParameter)
		{
			// Closes any current tooltip first. toolTipParameter must be a
			// MarkerToolTipSpecification for the two line types and an RdiScopeToolTipInfo for the
			// scope type, or the cast throws.
			closeToolTip();

			switch (toolTipType)
			{
				case MarkerToolTipType.StandardCodeCoverageSummary:
					_toolTipWindow = new CoverageToolTipWindow();
					_toolTipWindow.ApplyLineDetails((MarkerToolTipSpecification)toolTipParameter);
					break;

				case MarkerToolTipType.WarningInformation:
					_toolTipWindow = new MessageToolTipWindow();
					_toolTipWindow.ApplyLineDetails((MarkerToolTipSpecification)toolTipParameter);
					break;

				case MarkerToolTipType.ScopeCodeCoverageSummary:
					_toolTipWindow = new ScopeToolTipWindow();
					((ScopeToolTipWindow)_toolTipWindow).ApplyScopeDetails((RdiScopeToolTipInfo)toolTipParameter);
					break;
			}

			_toolTipWindow.BindToColors();
			_toolTipWindow.ShowToolTip(this);
		}

		public void OnUpdated()
		{
			// Refreshes an open line tooltip after the marker changes; scope tooltips and closed
			// tooltips are left alone.
			if (_toolTipWindow == null || _toolTipWindow.ToolTipType == MarkerToolTipType.ScopeCodeCoverageSummary)
				return;

			var specification = new MarkerToolTipSpecification(_marker);
			// If the tooltip type is the same, it is updated in place; otherwise it is closed and
			// the matching type is opened.
			if (_toolTipWindow.ToolTipType == specification.ToolTipType)
			{
				_toolTipWindow.ApplyLineDetails(specification);
				return;
			}

			_toolTipWindow.CloseToolTip();
			openToolTipWindow(specification.ToolTipType, specification);
		}
	}
}
