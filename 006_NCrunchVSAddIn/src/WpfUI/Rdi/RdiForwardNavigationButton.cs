/*
 * Draws a small image button, half a line tall, that moves the RDI overlay to another scope frame.
 * SetCallTargetFrame stores the target frame. With no error message it shows an arrow and a hand
 * cursor; with a message it shows a cross, uses the message as the tooltip and keeps the plain
 * arrow cursor. A left click asks the overlay to navigate to the stored frame. MapIndexes keeps
 * the line index and horizontal position in step with document edits.
 */
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.RuntimeDataInspection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
	public class RdiForwardNavigationButton : Image, IRdiRenderableElement
	{
		private RdiScopeFrameIdentifier _callTargetFrame;
		private readonly RdiRenderingSystem _renderingSystem;
		private readonly int _columnIndex;
		private readonly RdiToolTip _toolTip;

		public RdiForwardNavigationButton(RdiRenderingSystem renderingSystem, int lineIndex, int columnIndex, double left, double width)
		{
			_renderingSystem = renderingSystem;
			_columnIndex = columnIndex;

			LineIndex = lineIndex;
			Left = left;
			Width = width;
			// The arrow and cross drawings in SetCallTargetFrame are generated at this Width and
			// Height, so both must be set first.
			Height = renderingSystem.LineHeight / 2.0d;

			// This tooltip text is only a placeholder until SetCallTargetFrame replaces it.
			_toolTip = new RdiToolTip(this, _renderingSystem)
			{
				ToolTip = "Include located values"
			};
		}

		public void SetCallTargetFrame(RdiScopeFrameIdentifier callTargetFrame, LightweightColor color, string errorMessage)
		{
			Color = color;
			// The frame is stored even in the error branch below, so a click still navigates
			// whenever this identifier is not null.
			_callTargetFrame = callTargetFrame;

			if (errorMessage.IsEmptyOrNull())
			{
				_toolTip.ToolTip = "Go to called frame";
				Source = RdiOverlayDrawings.GetNavigateToFrameArrow(color, Width, Height);
				Cursor = Cursors.Hand;
			}
			else
			{
				_toolTip.ToolTip = errorMessage;
				Source = RdiOverlayDrawings.GetNavigateToFrameCross(color, Width, Height);
				Cursor = Cursors.Arrow;
			}

			Visibility = Visibility.Visible;
		}

		public void NavigateToTarget()
		{
			// This guards the case where SetCallTargetFrame has not run yet or was given a null
			// frame; the overlay is then never called.
			if (_callTargetFrame.IsNull())
			{
				return;
			}

			_renderingSystem.Overlay.NavigateToScopeFrame(_callTargetFrame);
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			// Marking the bubbling event handled stops ancestors further up the visual tree, such
			// as the editor surface, from also acting on the click.
			e.Handled = true;

			NavigateToTarget();
		}

		public int LineIndex { get; private set; }
		public double Left { get; private set; }
		public bool VisibleByDefault => true;
		public LightweightColor Color { get; private set; }

		public void Hide()
		{
			Visibility = Visibility.Collapsed;
		}

		public void MapIndexes(DocumentLineMap map, DocumentLineColumnMap columnMap)
		{
			// Without a column map only the line moves and Left is kept. With one, Left is
			// recomputed from _columnIndex, the column given at construction, which this method
			// never changes.
			LineIndex = map.GetUpdatedLineForLine(LineIndex);

			if (columnMap != null)
			{
				Left = _renderingSystem.GetXPositionOfTextCharacter(LineIndex, columnMap.GetUpdatedColumnForColumn(_columnIndex));
			}
		}

		public int ZIndex => 10;
		public double VerticalOffset => 0.0d;
	}
}
