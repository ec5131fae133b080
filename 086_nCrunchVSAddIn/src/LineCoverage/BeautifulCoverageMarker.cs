/*
 * Draws one editor line's coverage marker as a WPF image on a canvas and shows hover tooltips for
 * it. The public ShowCoverageMarker stores the marker, background and position, chooses a drawing
 * style and places the image that the drawing factory returns. Mouse enter builds a coverage or
 * message tooltip from the stored marker, and mouse leave or mouse up hides it.
 * UpdateTooltipIfApplicable refreshes an open tooltip after the stored marker has changed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.VSAddIn.UI.CoveragePopupWindow;
using nCrunch.VSAddIn.WpfUI;
using nCrunch.VSAddIn.WpfUI.CoverageMarkers;

namespace nCrunch.VSAddIn.LineCoverage;

sealed class BeautifulCoverageMarker : Image
{
	readonly int m_LineNumber;
	CoverageMarker m_Marker;
	readonly IMarkerDrawingFactory m_DrawingFactory;
	/// <summary>
	/// The background the marker is drawn over, kept so that ColorTransform can test each marker
	/// colour against it.
	/// </summary>
	LightweightColor m_Background;
	/// <summary>
	/// The x and y values are handed to the drawing specification as the marker line width and
	/// height, and the footer offset is added to the drawing's top margin.
	/// </summary>
	double m_X,
		m_Y,
		m_CoverageFooterTopOffset;
	FilePath m_FilePath;
	IUIScaling m_UIScaling;
	readonly IWpfCoverageMarkerSettings m_Settings;

	/// <summary>
	/// CreateToolTipForType clears one of these whenever it creates the other, so a new tooltip of
	/// one kind drops the reference to the other kind.
	/// </summary>
	CoverageToolTipWindow m_CoverageToolTip;
	MessageToolTipWindow m_MessageToolTip;

	#region Construction

	public BeautifulCoverageMarker(int lineNumber, IWpfCoverageMarkerSettings settings, IMarkerDrawingFactory drawingFactory, FilePath filePath)
	{
		m_DrawingFactory = drawingFactory;
		m_FilePath = filePath;
		m_LineNumber = lineNumber;
		m_Settings = settings;
	}

	/// <summary>
	/// The scaling service is resolved from the service locator on the first call and cached for
	/// later calls.
	/// </summary>
	public IUIScaling UIScaling() => m_UIScaling ??= ServiceLocator.Get<IUIScaling>();

	public CoverageToolTipWindow CoverageToolTip()
	{
		return m_CoverageToolTip;
	}

	public void SetCoverageToolTip(CoverageToolTipWindow target)
	{
		m_CoverageToolTip = target;
	}

	public MessageToolTipWindow MessageToolTip()
	{
		return m_MessageToolTip;
	}

	public void SetMessageToolTip(MessageToolTipWindow target)
	{
		m_MessageToolTip = target;
	}

	#endregion

	public void HideMarker()
	{
		Visibility = Visibility.Hidden;
	}

	/// <summary>
	/// The horizontalMarginMovementOffset argument ends up as a vertical shift. For example, a
	/// drawing TopMargin of 3 and an offset of 2 place the image at canvas top 5.
	/// </summary>
	public void ShowCoverageMarker(CoverageMarker marker, System.Windows.Media.Color background, double horizontalMarginMovementOffset, double x, double y)
	{
		m_X = x;
		m_Y = y;
		m_CoverageFooterTopOffset = horizontalMarginMovementOffset;
		m_Background = new LightweightColor(background.A, background.R, background.G, background.B);
		m_Marker = marker;
		ShowCoverageMarker(m_X, m_Y);
	}

	void ShowCoverageMarker(double coverageMarkerLineWidth, double coverageMarkerLineHeight)
	{
		Visibility = Visibility.Visible;

		var primaryColor = ColorTransform(m_Marker.Color);
		var secondaryColor = ColorTransform(m_Marker.SecondaryColor);
		var bracketColor = ColorTransform(m_Marker.BracketColor);
		MarkerDrawing drawing;

		// A non-null scope on either field marks this line as the start or end of a scope, and the
		// drawing factory receives that as a flag.
		bool startingScopeBeginsOnThisLine = !m_Marker.Fields.StartingScope.IsNull;
		bool endingScopeEndsOnThisLine = !m_Marker.Fields.EndingScope.IsNull;

		// Style precedence: tests entering the line win over covering exceptions. One failed
		// entering test is enough to select the failed begin style.
		if (m_Marker.EnteringTests.Any())
		{
			var markerStyle = m_Marker.EnteringTests.Any(x => x.IsFailed) ? CoverageMarkerStyle.BeginSequencePoint_Failed : CoverageMarkerStyle.BeginSequencePoint;

			drawing = m_DrawingFactory.GetDrawingBySpecification(new MarkerDrawingSpecification(markerStyle, startingScopeBeginsOnThisLine, endingScopeEndsOnThisLine, coverageMarkerLineHeight, coverageMarkerLineWidth, primaryColor, secondaryColor, bracketColor));
		}
		else if (m_Marker.CoveringExceptions.Any())
		{
			drawing = m_DrawingFactory.GetDrawingBySpecification(new MarkerDrawingSpecification(CoverageMarkerStyle.CoverageFooter_Faulted, startingScopeBeginsOnThisLine, endingScopeEndsOnThisLine, coverageMarkerLineHeight, coverageMarkerLineWidth, primaryColor, secondaryColor, bracketColor));
		}
		else
		{
			// With no entering tests and no exceptions, the style comes from the user's marker
			// settings.
			drawing = m_DrawingFactory.GetDrawingBySpecification(new MarkerDrawingSpecification(m_Settings.MarkerStyle, startingScopeBeginsOnThisLine, endingScopeEndsOnThisLine, coverageMarkerLineHeight, coverageMarkerLineWidth, primaryColor, secondaryColor, bracketColor));
		}

		Source = drawing.Image;
		Canvas.SetLeft(this, drawing.LeftMargin + 1);
		Canvas.SetTop(this, drawing.TopMargin + m_CoverageFooterTopOffset);
	}

	System.Windows.Media.Color ColorTransform(LightweightColor element)
	{
		// A colour is inverted only when auto-adjust is enabled and the colour would be invisible
		// over the stored background. Otherwise it passes through unchanged.
		if (m_Settings.AutoAdjustMarkerColors && element.IsInvisibleOver(m_Background))
			element = element.Invert();

		return System.Windows.Media.Color.FromArgb(element.Alpha, element.Red, element.Green, element.Blue);
	}

	#region Mouse Handling

	protected override void OnMouseDown(MouseButtonEventArgs e)
	{
		base.OnMouseDown(e);

		ErrorHandler.DoWithErrorHandling(() =>
		{
		});

		// Marking the event handled stops it from routing further up the visual tree.
		e.Handled = true;
	}

	IntPtr TryGetHandle()
	{
		var dependencyObject = (DependencyObject)this;
		DependencyObject lastObject = dependencyObject;
		while (dependencyObject != null)
		{
			lastObject = dependencyObject;
			dependencyObject = VisualTreeHelper.GetParent(dependencyObject);
		}

		return new WindowInteropHelper((Window)lastObject).Handle;
	}

	protected override void OnMouseUp(MouseButtonEventArgs e)
	{
		base.OnMouseUp(e);
		// Reuses the leave logic, so a click also resets the cursor and hides this marker's
		// tooltip.
		OnMouseLeave(e);
		ErrorHandler.DoWithErrorHandling(() =>
		{
		});

		e.Handled = true;
	}
	protected override void OnMouseEnter(MouseEventArgs e)
	{
		// Runs the parameterless overload inside the error handler.
		ErrorHandler.DoWithErrorHandling(OnMouseEnter);
	}

	void CreateToolTip(ToolTipWindow tip, MarkerToolTipSpecification toolTipSpec)
	{
		// update the colours to current theme
		tip.BindToColors();
		// update the details text either with the tests for this window line or the cyclomatic stuff
		tip.ApplyLineDetails(toolTipSpec);
		// change the visibility to show the window appropriately
		tip.ShowToolTip(this);
	}

	protected override void OnMouseLeave(MouseEventArgs e) => ErrorHandler.DoWithErrorHandling(OnMouseLeave);

	/// <summary>
	/// Returns a tooltip only if it is visible and targets this marker, and the coverage tooltip is
	/// checked first. A tooltip owned by another marker gives null.
	/// </summary>
	ToolTipWindow ToolTipWindow()
	{
		if (CoverageToolTip() != null && CoverageToolTip().Visible && CoverageToolTip().TargetMarker == this)
			return CoverageToolTip();

		if (MessageToolTip() != null && MessageToolTip().Visible && MessageToolTip().TargetMarker == this)
			return MessageToolTip();

		return null;
	}

	/// <summary>
	/// An unrecognised type returns null and leaves both tooltip fields unchanged.
	/// </summary>
	ToolTipWindow CreateToolTipForType(MarkerToolTipSpecification.MarkerToolTipType type)
	{
		if (type == MarkerToolTipSpecification.MarkerToolTipType.Coverage)
		{
			SetCoverageToolTip(new CoverageToolTipWindow());
			SetMessageToolTip(null);
			return CoverageToolTip();
		}

		if (type == MarkerToolTipSpecification.MarkerToolTipType.Message)
		{
			SetMessageToolTip(new MessageToolTipWindow());
			SetCoverageToolTip(null);
			return MessageToolTip();
		}

		return null;
	}

	/// <summary>
	/// Does nothing unless this marker's tooltip is currently shown. The open tooltip keeps its
	/// window when the kind still matches, and is replaced when the kind differs.
	/// </summary>
	public void UpdateTooltipIfApplicable()
	{
		var existingTip = ToolTipWindow();
		// if no existing tip:
		// a) return, since we are not showing one
		if (existingTip == null)
		{ return; }

		var spec = new MarkerToolTipSpecification(m_Marker);

		// existing type is same as the spec:
		if (existingTip.ToolTipType() == spec.ToolTipType)
		{
			// update the line details with no regrets.
			existingTip.ApplyLineDetails(spec);
		}
		else
		{
			// otherwise, swap out the type
			existingTip.HideToolTip();
			var newTip = CreateToolTipForType(spec.ToolTipType);
			CreateToolTip(newTip, spec);
		}
	}

	/// <summary>
	/// No tooltip opens while the coverage popup window is open, and in that case the hand cursor
	/// is not set either.
	/// </summary>
	void OnMouseEnter()
	{
		// lets not show a tooltip if another one is already open, shall we?
		if(CoveragePopup.PopupWindowIsOpen) return;

		Mouse.OverrideCursor = Cursors.Hand;

		var spec = new MarkerToolTipSpecification(m_Marker);
		var tip = CreateToolTipForType(spec.ToolTipType);

		if(tip != null)
			CreateToolTip(tip, spec);
	}

	void OnMouseLeave()
	{
		// Clearing the override restores the cursor that the elements under the mouse would
		// normally show.
		Mouse.OverrideCursor = null;
		ToolTipWindow()?.HideToolTip();
	}
	#endregion
}
