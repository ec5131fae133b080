// STAND-IN: part of the small WinForms wizard framework the add-in's setup wizards derive from
// (outside code, served by no package). Only what the wizard sheets and pages call is here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.Wizards.Framework
{
	/// <summary>
	/// The wizard form: shows its Pages one at a time above a Back / Next / Finish / Cancel button
	/// row. Pages whose CheckCanBeActive is false are skipped in both directions.
	/// </summary>
	public class WizardSheet : Form
	{
		private readonly Panel _pagePanel = new Panel { Dock = DockStyle.Fill };
		private readonly Panel _buttonPanel = new Panel { Dock = DockStyle.Bottom, Height = 40 };
		private readonly Button _backButton = new Button { Text = "< &Back", Width = 75 };
		private readonly Button _nextButton = new Button { Text = "&Next >", Width = 75 };
		private readonly Button _finishButton = new Button { Text = "&Finish", Width = 75, Visible = false };
		private readonly Button _cancelButton = new Button { Text = "Cancel", Width = 75 };
		private WizardPage _activePage;
		private bool _closingConfirmed;

		public WizardSheet()
		{
			Pages = new List<WizardPage>();
			_buttonPanel.Controls.AddRange(new Control[] { _backButton, _nextButton, _finishButton, _cancelButton });
			_buttonPanel.Resize += (s, e) => layoutButtons();
			Controls.Add(_pagePanel);
			Controls.Add(_buttonPanel);
			_backButton.Click += (s, e) => moveBy(-1);
			_nextButton.Click += (s, e) => next();
			_finishButton.Click += (s, e) => finish();
			_cancelButton.Click += (s, e) => Close();
			AcceptButton = _nextButton;
			StartPosition = FormStartPosition.CenterParent;
		}

		public IList<WizardPage> Pages { get; }

		public WizardPage ActivePage => _activePage;

		public void SetWizardButtons(WizardButtons buttons)
		{
			_backButton.Enabled = (buttons & WizardButtons.Back) != 0;
			bool finish = (buttons & WizardButtons.Finish) != 0;
			_finishButton.Visible = finish;
			_nextButton.Visible = !finish;
			_nextButton.Enabled = (buttons & WizardButtons.Next) != 0;
			AcceptButton = finish ? _finishButton : _nextButton;
		}

		protected override void OnLoad(EventArgs e)
		{
			// The sheet takes the size of its largest page.
			var pageSize = Size.Empty;
			foreach (var page in Pages)
			{
				pageSize = new Size(Math.Max(pageSize.Width, page.Width), Math.Max(pageSize.Height, page.Height));
				page.Dock = DockStyle.Fill;
				page.Visible = false;
				_pagePanel.Controls.Add(page);
			}

			ClientSize = new Size(pageSize.Width, pageSize.Height + _buttonPanel.Height);
			base.OnLoad(e);
			moveTo(-1, 1);
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// Closing other than by Finish is a cancel, which the active page may refuse.
			if (!_closingConfirmed && _activePage != null && !_activePage.RaiseQueryCancel())
				e.Cancel = true;
			base.OnFormClosing(e);
		}

		private void next()
		{
			_activePage.OnWizardPreNext();
			if (_activePage.RaiseWizardNext())
				moveBy(1);
		}

		private void moveBy(int direction)
		{
			if (direction < 0 && !_activePage.RaiseWizardBack())
				return;
			moveTo(Pages.IndexOf(_activePage), direction);
		}

		private void moveTo(int fromIndex, int direction)
		{
			for (int index = fromIndex + direction; index >= 0 && index < Pages.Count; index += direction)
			{
				var page = Pages[index];
				if (!page.CheckCanBeActive())
					continue;

				var previousPage = _activePage;
				_activePage = page;
				SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
				if (!page.RaiseSetActive())
				{
					_activePage = previousPage;
					continue;
				}

				if (previousPage != null)
					previousPage.Visible = false;
				page.Visible = true;
				return;
			}

			// Moving forward past the last page that can be shown finishes the wizard.
			if (direction > 0 && fromIndex >= 0)
				finish();
		}

		private void finish()
		{
			if (_activePage != null && !_activePage.RaiseWizardFinish())
				return;
			_closingConfirmed = true;
			DialogResult = DialogResult.OK;
			Close();
		}

		private void layoutButtons()
		{
			int right = _buttonPanel.ClientSize.Width - 8;
			int top = (_buttonPanel.Height - _cancelButton.Height) / 2;
			_cancelButton.Location = new Point(right - _cancelButton.Width, top);
			_finishButton.Location = new Point(_cancelButton.Left - 8 - _finishButton.Width, top);
			_nextButton.Location = _finishButton.Location;
			_backButton.Location = new Point(_nextButton.Left - _backButton.Width, top);
		}
	}
}
