/*
 * A processing-queue node for one test that exposes the test's id as its contextual object and
 * opens the test's entry source line on double-click.
 */
namespace nCrunch.VSAddIn.UI.ProcessingQueue
{
	using System.Windows.Forms;

	using nCrunch.Core;
	using nCrunch.Core.Reporting;
	using nCrunch.Client.Model;
	using nCrunch.Common;
	
	using TestResult = nCrunch.Core.Reporting.TestResult;

	public class QueueTestNode : QueueTaskNode
	{
		private readonly UITest _test;

		public QueueTestNode(UITest test)
		{
			_test = test;
		}

		public override object GetContextualObject()
		{
			return _test.TestId;
		}

		public override void DoubleClick()
		{
			base.DoubleClick();
			var editorManager = ServiceLocator.Get<IEditorWindowManager>();
			// Opens the file of the test's code member at its entry line number.
			editorManager.JumpToDocumentLine(_test.EntryLocation.UICodeMember.FilePath, _test.EntryLocation.LineNumber);
		}
	}
}
