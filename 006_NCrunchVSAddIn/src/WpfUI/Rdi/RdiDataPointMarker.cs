/*
 * Draws a clickable arrow marker for one runtime data point and manages the value popup tied to
 * it. Hovering arms the popup opener, which later calls SetPopupVisibility(true); leaving hides
 * the popup unless the mouse has moved onto a value popup; releasing the left button opens the
 * value search popup. The marker holds at most one attached popup. Pinning moves that popup into
 * the detached list, so the next hover builds a fresh one while pinned popups still get value
 * updates from SetVisibleDetails. MapIndexes moves the marker's line and column through the given
 * line and column maps.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Common;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
	public class RdiDataPointMarker : Image, IRdiRenderableElement
	{
		private readonly RdiRenderingSystem _renderingSystem;
		/// <summary>
		/// Null until the first SetVisibleDetails call, so that first call always picks an image.
		/// </summary>
		private LightweightColor? _color;
		/// <summary>
		/// Last value passed to SetVisibleDetails; SetPopupVisibility reads it when it builds a new
		/// popup.
		/// </summary>
		private RdiDataPointValue _dataPointValue;
		private readonly RdiPopupOpener _popupOpener;
		private int _columnIndex;
		/// <summary>
		/// Pinned popups released from this marker; they keep receiving value updates until they
		/// call ClosePopup.
		/// </summary>
		private readonly List<RdiDataPointValuePopup> _detachedPopups;
		private readonly RdiDataPoint _dataPoint;

		public RdiDataPointValuePopup AttachedPopup { get; set; }

		public RdiDataPointLocation DataPointLocation { get; }
		public RdiDataPointDurableId DataPointId => _dataPoint.DurableId;

		public RdiDataPointFilter Filter { get; }

		public double Left { get; private set; }

		public int LineIndex { get; private set; }
		public bool VisibleByDefault => true;

		public RdiDataPointMarker(
			RdiRenderingSystem renderingSystem,
			RdiDataPointLocation dataPointLocation,
			double left,
			int columnIndex,
			RdiDataPoint dataPoint,
			RdiDataPointFilter markerApplicableFilter)
		{
			_renderingSystem = renderingSystem;
			_dataPoint = dataPoint;
			_columnIndex = columnIndex;
			Filter = markerApplicableFilter;

			DataPointLocation = dataPointLocation;
			Left = left;
			LineIndex = DataPointLocation.LineIndex;
			Cursor = System.Windows.Input.Cursors.Hand;

			// The opener gets a callback that shows the popup; OnMouseMove arms it with Set.
			_popupOpener = new RdiPopupOpener(this, () => SetPopupVisibility(true), renderingSystem);

			_detachedPopups = new List<RdiDataPointValuePopup>();
		}

		public void SetVisibleDetails(RdiDataPointValue dataPointValue)
		{
			_dataPointValue = dataPointValue;

			AttachedPopup?.SetVisibleDetails(dataPointValue);

			foreach (var detachedPopup in _detachedPopups)
			{
				detachedPopup.SetVisibleDetails(dataPointValue);
			}

			var color = (dataPointValue.DataType == RdiDataReferenceDataType.Unavailable)
				? _renderingSystem.InactiveMarkerColor
				: _renderingSystem.ActiveMarkerColor;

			// The image is rebuilt only when the active/inactive choice changes. With a filter
			// set, the highlight colour is drawn, but the comparison still uses the active or
			// inactive colour.
			if (_color != color)
			{
				_color = color;
				Source = (Filter != null) ? RdiOverlayDrawings.GetDataPointArrowMarker(_renderingSystem.HighlightColor) : RdiOverlayDrawings.GetDataPointArrowMarker(_color.Value);
			}
		}

		public void DetachPopup(RdiDataPointValuePopup popup)
		{
			// Called when a popup is pinned: the attached slot is cleared so the next hover builds
			// a new popup, and the pinned one is kept once in the detached list.
			if (AttachedPopup == popup)
				AttachedPopup = null;

			if (!_detachedPopups.Contains(popup))
				_detachedPopups.Add(popup);
		}

		public void ClosePopup(RdiDataPointValuePopup popup)
		{
			// Remove does nothing when the popup is not in the list, as for an attached popup
			// being hidden.
			_detachedPopups.Remove(popup);
		}

		public void SetPopupVisibility(bool isVisible)
		{
			// A visible pinned popup is released from the attached slot rather than toggled, so
			// the request then acts on a fresh popup. Otherwise a request that matches the current
			// state returns early.
			var isCurrentlyVisible = AttachedPopup != null && AttachedPopup.Visibility == System.Windows.Visibility.Visible;

			if (isCurrentlyVisible && AttachedPopup.IsPinned)
			{
				AttachedPopup = null;
			}
			else if (isCurrentlyVisible == isVisible)
			{
				return;
			}
			
			if (isVisible)
			{
				if (AttachedPopup == null)
				{
					// No popup is built for a value with no data; the marker shows the inactive
					// colour instead.
					if (_dataPointValue.DataType == RdiDataReferenceDataType.Unavailable)
						return;

					// The popup is centred on the marker's horizontal midpoint and uses a font one
					// point smaller than the code font.
					AttachedPopup = new RdiDataPointValuePopup(_renderingSystem, this, LineIndex, Left + RenderSize.Width / 2, _renderingSystem.CodeFontSize - 1);
					AttachedPopup.SetVisibleDetails(_dataPointValue);
				}

				AttachedPopup.Show();
			}
			else
			{
				AttachedPopup?.Hide();
			}
		}
		
		protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				base.OnMouseMove(e);

				// Pressing the left button over the marker while a popup is attached pins that
				// popup and drags it, instead of reopening anything.
				if (_renderingSystem.IsLeftMousButtonPressed(e) && !RdiDragAction.DragInProgress && AttachedPopup != null)
				{
					AttachedPopup.PinAndStartDrag();
				}

				// While any drag is running the hover opener is not re-armed.
				if (RdiDragAction.DragInProgress)
					return;

				_popupOpener.Set();
			});
		}
		
		protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				base.OnMouseLeave(e);
				// Returns early unless the mouse is reported as not over a value popup, so moving
				// from the marker onto its popup keeps the popup open.
				if (!_renderingSystem.IsMouseNotOver<RdiDataPointValuePopup>())
				{
					return;
				}

				// A hidden attached popup is left alone while a drag is in progress.
				if (AttachedPopup != null && AttachedPopup.Visibility != System.Windows.Visibility.Visible && RdiDragAction.DragInProgress)
				{
					return;
				}

				SetPopupVisibility(false);
			});
		}

		protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				// Marked handled so parent elements' handlers don't act on the click; a release
				// that ends a drag does not open the search popup.
				e.Handled = true;

				if (RdiDragAction.DragInProgress)
					return;

				OpenDataValueSearchPopup();
			});
		}

		public void OpenDataValueSearchPopup()
		{
			_renderingSystem.OpenDataValueSearchPopup(this, _dataPoint);
		}

		public void Hide()
		{
			// Only the attached popup is hidden with the marker; detached pinned popups are left
			// as they are.
			Visibility = System.Windows.Visibility.Hidden;

			AttachedPopup?.Hide();
		}

		/// <summary>
		/// LineIndex is always remapped, but the column and Left change only when a non-empty
		/// column map is given; otherwise the marker keeps its previous x position.
		/// </summary>
		public void MapIndexes(DocumentLineMap map, DocumentLineColumnMap columnMap)
		{
			LineIndex = map.GetUpdatedLineForLine(LineIndex);
			if (columnMap != null && columnMap != DocumentLineColumnMap.Empty)
			{
				_columnIndex = columnMap.GetUpdatedColumnForColumn(_columnIndex);
				Left = _renderingSystem.GetXPositionOfTextCharacter(LineIndex, _columnIndex);
			}
		}

		public int ZIndex => 10;

		public double VerticalOffset => 0;
	}
}
