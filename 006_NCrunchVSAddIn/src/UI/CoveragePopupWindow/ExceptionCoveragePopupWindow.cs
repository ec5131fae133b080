using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.CoveragePopupWindow;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using TreeGrid = nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    /// <summary>
    /// Popup listing the tests that threw exceptions through one marked line, each with the
    /// exceptions of its last run beneath it. Enter or a double click runs the default command on
    /// the focused test, Shift+F10 opens the context menu for the selected tests.
    /// </summary>
    public class ExceptionCoveragePopupWindow : CoveragePopupWindow
    {
        private readonly Label _header;
        private readonly TreeGrid _exceptionTree;
        private SelectedDocumentLine _documentLine;

        public ExceptionCoveragePopupWindow(ICoveragePopup hostPopup, ImageList imageList) : base(hostPopup)
        {
            _header = new Label { Dock = DockStyle.Top, Height = 23, Padding = new Padding(3, 3, 0, 2), BorderStyle = BorderStyle.FixedSingle };
            _header.Font = new Font(_header.Font, FontStyle.Bold);
            _exceptionTree = new TreeGrid { Dock = DockStyle.Fill, TreeImagesPrimary = imageList, AllowColumnActions = false };
            _exceptionTree.DoubleClick += (sender, e) => doWithExceptionHandling(runDefaultCommand);
            _exceptionTree.KeyPress += (sender, e) => doWithExceptionHandling(() => { if (e.KeyChar == 13) runDefaultCommand(); });
            _exceptionTree.MouseUp += (sender, e) => doWithExceptionHandling(() => { if (e.Button == MouseButtons.Right) ShowContextMenu(); });
            Controls.Add(_exceptionTree);
            Controls.Add(_header);
            Size = new Size(600, 200);
            Deactivate += (sender, e) => doWithExceptionHandling(() =>
            {
                if (CloseOnDeactivate)
                    _hostPopup.ClosePopup();
            });
        }

        public void BindToMarker(Dictionary<TestName, ExceptionPopupTest> testsByName, CoverageMarker marker, IntPtr parentWindow, Point position, SelectedDocumentLine documentLine)
        {
            _documentLine = documentLine;

            var rows = testsByName.Values.Select(createTestRow).ToList();
            _exceptionTree.BindToRows(new TreeGridRowCollection(rows), typeof(ExceptionPopupRow));
            _exceptionTree.ExpandAll();
            _exceptionTree.FocusedRow = rows.FirstOrDefault();
            _exceptionTree.ScrollToTop();

            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
            _exceptionTree.SetColors(colorCoordinator.CurrentForegroundColor, colorCoordinator.CurrentBackgroundColor);
            AssignColors(_header);
            BackColor = _header.BackColor;
            _header.Text = $"Exceptions thrown through line {marker.LineNumber} by {rows.Count} test{(rows.Count == 1 ? string.Empty : "s")}:";

            // One header line plus one line per test and exception, up to 12 lines.
            var lineCount = 1 + rows.Sum(r => 1 + r.ChildRows.Count);
            Height = Math.Min(lineCount, 12)*_exceptionTree.LineHeight + _header.Height + 2;
            Width = CalculateWidth(parentWindow, position, _exceptionTree.CalculateAndApplyWidthRequiredForColumns() + 80);
            _exceptionTree.Focus();
        }

        private static TreeGridRow createTestRow(ExceptionPopupTest popupTest)
        {
            var testRow = new ExceptionPopupRow(popupTest.Test.TestName.ToString(), popupTest.Test.DisplayName.ToString(), popupTest.Test);
            var index = 0;
            foreach (var exception in popupTest.Exceptions ?? new nCrunch.TestExecution.ParsedException[0])
            {
                // The first line of an exception is its type and message; the stack follows.
                var firstLine = (exception.UnparsedExceptionString ?? string.Empty).Split('\r', '\n').FirstOrDefault(l => l.Length > 0) ?? string.Empty;
                testRow.AddChild(new ExceptionPopupRow(testRow.Id + "/" + index++, firstLine, popupTest.Test));
            }
            return testRow;
        }

        private SimplifiedTest[] selectedTests()
        {
            return _exceptionTree.GetSelection().Cast<ExceptionPopupRow>().Select(r => r.Test).Distinct().ToArray();
        }

        private void runDefaultCommand()
        {
            var focusedRow = (ExceptionPopupRow) _exceptionTree.FocusedRow;
            if (focusedRow == null)
                return;

            ServiceLocator.Get<IContextualCommandController>().ExecuteDefaultCommand(new CommandContext().WithObject(focusedRow.Test).WithAdjective("selected"));
            _hostPopup.ClosePopup();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.F10 | Keys.Shift))
            {
                doWithExceptionHandling(() => ContextMenuHelper.OpenContextMenu(new CommandContext()
                    .WithObject(_documentLine)
                    .WithObjects(selectedTests())
                    .WithAdjective("selected"), UiScalingFactor));
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private double UiScalingFactor => ServiceLocator.Get<IUIScaling>().GetScalingFactor(this);
    }

    /// <summary>
    /// A test in the exception popup, or (beneath it) one of the exceptions it threw.
    /// </summary>
    [Serializable]
    public class ExceptionPopupRow : TreeGridRow
    {
        public ExceptionPopupRow(string id, string description, SimplifiedTest test) : base(id)
        {
            Description = description;
            Test = test;
        }

        public SimplifiedTest Test { get; }

        public override int PrimaryImageIndex => -1;

        [DisplayAsString(400, 1), Title("Test / Exception")]
        public string Description { get; }
    }
}
