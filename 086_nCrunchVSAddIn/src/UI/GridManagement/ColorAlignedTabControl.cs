/*
 * Tab control that draws its own tabs and border in colors taken from SetColors. Mouse movement
 * tracks which tab is under the cursor and repaints only when that changes. PaintTabs fills the
 * client area, then draws each tab: hovered, selected or plain. Each tab gets an outline, and
 * thick lines frame the content below the strip.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Core;

namespace nCrunch.VSAddIn.UI.GridManagement
{
	public class ColorAlignedTabControl : TabControl
	{
		SolidBrush nonSelectedTabBackground;
		SolidBrush backgroundBrush;
		SolidBrush lineColor;
		Pen linePen;
		Pen linePenThick;
		Color foreColor;
		Brush hotBackground;

		/// <summary>
		/// Null when the cursor is over no tab.
		/// </summary>
		int? highlightedTabIndex;

		public ColorAlignedTabControl()
		{
			// UserPaint with AllPaintingInWmPaint sends all drawing through OnPaint, and PaintTabs
			// covers the full client rectangle there.
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
			DrawMode = TabDrawMode.OwnerDrawFixed;
			SetColors(
				new LightweightColor(ForeColor.ToArgb()),
				new LightweightColor(BackColor.ToArgb()));
		}

		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
			// Don't allow the default background paint
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// Painting errors go to ErrorHandler instead of escaping from OnPaint.
			ErrorHandler.DoWithErrorHandling(() => PaintTabs(e.Graphics));

			base.OnPaint(e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			for (var i = 0; i < TabPages.Count; i++)
			{
				if (GetTabRect(i).Contains(e.X, e.Y))
				{
					SetHighlightedTab(i);
					return;
				}
			}

			SetHighlightedTab(null);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			SetHighlightedTab(null);
		}

		void SetHighlightedTab(int? d)
		{
			// Repainting only when the index changes stops every mouse move inside the same tab
			// from invalidating the control.
			if (highlightedTabIndex != d)
			{
				highlightedTabIndex = d;
				Invalidate();
			}
		}

		void PaintTabs(Graphics graphics)
		{
			graphics.FillRectangle(nonSelectedTabBackground, ClientRectangle);

			for (var i = 0; i < TabPages.Count; i++)
			{
				var tabPage = TabPages[i];
				var tabRect = GetTabRect(i);

				// Hover takes priority over selection, so a hovered selected tab uses
				// hotBackground.
				if (highlightedTabIndex == i)
				{
					graphics.FillRectangle(hotBackground, tabRect);
				}
				else if (SelectedTab == tabPage)
				{
					graphics.FillRectangle(lineColor, tabRect);
				}
				else
				{
					graphics.FillRectangle(nonSelectedTabBackground, tabRect);
				}

				TextRenderer.DrawText(graphics, tabPage.Text, Font, tabRect, foreColor);
				graphics.DrawRectangle(linePen, tabRect);

				// The frame starts 4 pixels below the tab height. For example, a 20-pixel tab
				// gives a top line at y=24.
				var underContentTopMargin = tabRect.Height + 4;
				graphics.DrawLine(linePenThick, 0, underContentTopMargin, Width, underContentTopMargin);
				graphics.DrawLine(linePenThick, 2, underContentTopMargin, 2, Height);
				graphics.DrawLine(linePenThick, Width - 2, underContentTopMargin, Width - 2, Height);
				graphics.DrawLine(linePenThick, 0, Height - 2, Width, Height - 2);
			}
		}

		public void SetColors(LightweightColor foreColor, LightweightColor backColor)
		{
			// On the first call from the constructor the brushes are still null, so only later
			// calls dispose the previous objects.
			if (nonSelectedTabBackground != null)
			{
				nonSelectedTabBackground.Dispose();
				backgroundBrush.Dispose();
				lineColor.Dispose();
				linePen.Dispose();
			}

			this.nonSelectedTabBackground = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(backColor.ToArgb()));
			this.backgroundBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(foreColor.ToArgb()));
			// lineColor and hotBackground are derived from backColor and foreColor through Tint
			// with 10 and 20. lineColor also feeds both pens.
			this.lineColor = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(backColor.Tint(foreColor, 10).ToArgb()));
			this.hotBackground = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(backColor.Tint(foreColor, 20).ToArgb()));
			this.linePen = new Pen(lineColor);
			this.linePenThick = new Pen(lineColor, 5f);
			this.foreColor = System.Drawing.Color.FromArgb(foreColor.ToArgb());
		}
	}
}
