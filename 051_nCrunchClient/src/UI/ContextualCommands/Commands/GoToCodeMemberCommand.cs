/*
 * Opens the source files of selected code members. Inside queued engine work, each MemberId is
 * looked up in the data store for its code member, and one JumpToDocumentRequestedEvent is
 * published per file path, in selection order. Its precedence of 0 is the lowest among these
 * commands.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.TestExecution;
using StringExtensions = nCrunch.Common.StringExtensions;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class GoToCodeMemberCommand : IContextualCommand
    {
        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[]
                   {
                       typeof (MemberId),
                   };
        }

        public string GetName(object[] contextualObjects, string adjective)
        {
            // More than one member gives "files" and one gives "file"; with adjective " ", the
            // label is "Open code file".
            return string.Format("Open{0}code {1}", adjective, "file".PluraliseWhere(contextualObjects.Length > 1));
        }

        public string SubmenuName => null;

        public void Execute(object[] contextualObjects)
        {
            EngineActionRequester.QueueCodeWithinEngine(
                () =>
                {
                    IModelDataStore dataStore = ServiceLocator.Get<IModelDataStore>();
                    // All paths are gathered before any event goes out, so if the store returns
                    // null for a member, reading FilePath throws before any document is requested.
                    // Two members in the same file publish that path twice.
                    FilePath[] filePaths = contextualObjects.Cast<MemberId>().Select(c => dataStore.GetCodeMemberById(c).FilePath).ToArray();

                    foreach (FilePath filePath1 in filePaths)
                        EventRouter.Publish(new JumpToDocumentRequestedEvent(filePath1));
                });
        }

        public bool CanExecute(object[] contextualObjects)
        {
            return contextualObjects.Length != 0;
        }

        public int Precedence => 0;

        public Image Image => ContextualCommandResources.RightArrow;
    }
}
