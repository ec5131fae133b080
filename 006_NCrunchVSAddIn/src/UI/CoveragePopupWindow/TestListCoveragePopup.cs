/*
 * Shows a coverage popup that lists tests for a marker. The factory override supplies a
 * TestListCoveragePopupWindow, and OpenPopup shows the popup and binds the marker to it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
	public class TestListCoveragePopup : CoveragePopup, ITestListCoveragePopup, ICoveragePopup
	{
		protected override CoveragePopupWindow CreatePopupWindow(ImageList imageList)
		{
			return new TestListCoveragePopupWindow(this, imageList);
		}

		public void OpenPopup(CoverageMarker marker, Point position, IntPtr parentWindow, SelectedDocumentLine documentLine)
		{
			// The cast relies on CreatePopupWindow producing this window type; isFakeShow is not
			// used.
			ShowPopup(parentWindow, position, isFakeShow =>
			{
				((TestListCoveragePopupWindow)_cachedPopupWindowContainer.CurrentWindow).BindToMarker(marker, parentWindow, position, documentLine);
			});
		}
	}
}
