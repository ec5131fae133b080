/*
 * Jumps to the line named by a single exception stack entry. Execute reads the entry's file path
 * and line number and publishes a JumpToDocumentLineRequestedEvent at column 1, directly rather
 * than through queued engine work.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.TestExecution;
using StringExtensions = nCrunch.Common.StringExtensions;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class GoToStackEntryCommand : IContextualCommand
    {
        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[]
                   {
                       typeof (ExceptionStackEntry),
                   };
        }

        public string GetName(object[] contextualObjects, string adjective)
        {
            return string.Format("Go to{0}line of code", adjective);
        }

        public string SubmenuName => null;

        public void Execute(object[] contextualObjects)
        {
            // Single throws unless exactly one object is selected, which CanExecute already
            // requires.
            var stackEntry = (ExceptionStackEntry) contextualObjects.Single();
            var filePath = stackEntry.CodeMemberFilePath;
            int lineNumber = stackEntry.LineNumber;
            EventRouter.Publish(new JumpToDocumentLineRequestedEvent(filePath, lineNumber, 1));
        }

        public bool CanExecute(object[] contextualObjects)
        {
            // Enabled only when the single selected object is an ExceptionStackEntry with a file
            // path. A frame with no source file, or two entries, disables it.
            return contextualObjects.Length == 1 && contextualObjects.OfType<ExceptionStackEntry>().Count(e => e.CodeMemberFilePath != null) == 1;
        }

        public int Precedence => 40;

        public Image Image => ContextualCommandResources.RightArrow;
    }
}
