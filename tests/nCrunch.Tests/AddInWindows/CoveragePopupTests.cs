using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core.ChangeTracking;
using nCrunch.VSAddIn.UI.CoveragePopupWindow;
using nCrunch.VSAddIn.UI.TreeGridControl;
using Xunit;

namespace nCrunch.Tests.AddInWindows
{
    /// <summary>
    /// The popups of a coverage marker of the sample's Library code, with the engine's coverage of its first run: the
    /// marker's commands are run as the editor window runs them for the marker under the cursor (EditorWindow's
    /// ExecuteCommandWithNearestMarker; the editor's own text view is WPF and doesn't run here).
    /// </summary>
    [Collection("VsHost")]
    public class CoveragePopupTests
    {
        private readonly StartedVsHost _host;

        public CoveragePopupTests(StartedVsHost host)
        {
            _host = host;
        }

        /// <summary>
        /// The editor window's text buffer as Visual Studio gives it to the add-in's EditorDocument: the file's text,
        /// unedited (so no line maps are made).
        /// </summary>
        private class UneditedEditorWindow : IEditorDocument, IEditorWindowLineTrackerFactory, IDocumentTrackingManager
        {
            public UneditedEditorWindow(FilePath documentFilePath)
            {
                DocumentFilePath = documentFilePath;
            }

            public FilePath DocumentFilePath { get; }
            public UpdatedEditorContent GetWindowBufferContent() => new UpdatedEditorContent(File.ReadAllText(DocumentFilePath.AbsolutePath));
            public void UpdateMarkers() { }
            public EditorWindowLineTracker Create() => new EditorWindowLineTracker(this);
            public int SetInitialContent(string[] contentInLines) => contentInLines.Length;
            public DocumentLineMap CreateDocumentLineMap(UpdatedEditorContent updatedContentInLines) => throw new NotSupportedException();
        }

        /// <summary>
        /// The window is opened once per host: the engine sends an opened document's markers in full only once.
        /// </summary>
        private static EditorDocument _document;

        /// <summary>
        /// Opens Calculator.cs in an editor window (once) and runs the command for the marker of its Add line.
        /// </summary>
        private void runCommandForAddLine<TCommand>() where TCommand : IContextualCommand
        {
            var file = FilePath.FromAbsolutePath(Path.Combine(_host.OnUI(() => ServiceLocator.Get<ISolution>().SolutionFilePath.Directory.AbsolutePath), "Library", "Calculator.cs"));
            var lineIndex = File.ReadAllLines(file.AbsolutePath).ToList().FindIndex(line => line.Contains("int Add("));
            if (_document == null)
            {
                var editorWindow = new UneditedEditorWindow(file);
                _document = new EditorDocument(editorWindow, editorWindow);
                _host.OnUI(() => _document.Open());
            }
            CoverageMarker marker = null;
            _host.WaitFor(() => (marker = _document.GetNearestMarkerToLine(ref lineIndex)) != null);

            var context = marker.CreateCommandContext(new Point(200, 200), lineIndex + 1, file).WithObject(_host.Host.MainWindow.Handle).WithObject(UnderCursorContext.Instance);
            _host.OnUI(() => ServiceLocator.Get<IContextualCommandController>().ExecuteContextualCommand<TCommand>(context));
        }

        [Fact]
        public void ListsTheTestsCoveringTheLineWithTheirStatus()
        {
            runCommandForAddLine<ShowTestsCommand>();
            var popup = _host.OpenForm("TestListCoveragePopupWindow");
            _host.Screenshot(popup, "coverage-popup");

            var statuses = _host.OnUI(() => StartedVsHost.Find<TreeGrid>(popup, "_TestTree").Rows.AllRows.OfType<CoveragePopupTest>()
                .ToDictionary(row => row.Id, row => row.Status));
            Assert.Equal("Tests exiting line 5 (3 tests):", _host.OnUI(() => StartedVsHost.Find<Label>(popup, "label1").Text));
            Assert.Equal(3, statuses.Count);
            Assert.Equal(ModelTestStatus.Pass, statuses.Single(test => test.Key.EndsWith("AddsTwoNumbers")).Value);
            Assert.Equal(ModelTestStatus.Fail, statuses.Single(test => test.Key.EndsWith("FailsOnPurpose")).Value);
            _host.OnUI(() => ServiceLocator.Get<ITestListCoveragePopup>().ClosePopup());
            _host.WaitFor(() => !popup.Visible);
        }

        [Fact]
        public void CoverageForTheLinesTestsOnlyShowsACornerPopupThatRestoresAllCoverage()
        {
            runCommandForAddLine<ShowCodeCoverageForTheseTestsOnlyCommand>();
            var popup = _host.OpenForm("CornerPopupWindow");
            _host.Screenshot(popup, "corner-popup");
            Assert.Equal("Showing coverage for 3 selected tests.", _host.OnUI(() => StartedVsHost.Find<Label>(popup, "popup_label").Text));

            var link = _host.OnUI(() => popup.Controls.OfType<LinkLabel>().Single(label => label.Text == "Show coverage for all tests"));
            _host.OnUI(() => typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) }));
            _host.WaitFor(() => !popup.Visible);
        }
    }
}
