/*
 * Supplies the test-list popup window and opens it. OpenPopup packs the marker, location, window
 * handle and editor line into a PopupRequest and passes that request's lk method to ShowPopup as
 * the action.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.VSAddIn.UI.CoveragePopupWindow;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

internal sealed partial class TestListCoveragePopup : CoveragePopup, ITestListCoveragePopup, ICoveragePopup
{
	/// <summary>
	/// Passes this popup and the image list to the new window.
	/// </summary>
	protected override CoveragePopupWindow CreatePopupWindow(ImageList imageList)
	{
		return new TestListCoveragePopupWindow(this, imageList);
	}

	public void OpenPopup(CoverageMarker coverageMarker, Point screenLocation, IntPtr hWnd, SelectedDocumentLine editorLine)
	{
		PopupRequest request = new PopupRequest();
		request.Owner = this;
		request.CoverageMarker = coverageMarker;
		request.WindowHandle = hWnd;
		request.ScreenLocation = screenLocation;
		request.EditorLine = editorLine;
		ShowPopup(request.WindowHandle, request.ScreenLocation, new Action(request.lk));
	}

	private sealed partial class PopupRequest
	{
		public TestListCoveragePopup Owner;

		public CoverageMarker CoverageMarker;

		public IntPtr WindowHandle;

		public Point ScreenLocation;

		public SelectedDocumentLine EditorLine;
	}
}
