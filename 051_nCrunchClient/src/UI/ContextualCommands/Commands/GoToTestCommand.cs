/*
 * Jumps to the entry line of one selected test. Inside queued engine work, it looks the TestName
 * up in the data store. When both the model test and its entry location exist, it publishes a jump
 * to that code member's file at column 1. A missing test or location ends quietly with no event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using StringExtensions = nCrunch.Common.StringExtensions;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class GoToTestCommand : IContextualCommand
    {
        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[]
                   {
                       typeof (TestName),
                   };
        }

        public string GetName(object[] contextualObjects, string adjective)
        {
            return string.Format("Go to{0}test", adjective);
        }

        public string SubmenuName => null;

        public void Execute(object[] contextualObjects)
        {
            EngineActionRequester.QueueCodeWithinEngine(
                () =>
                {
                    IModelDataStore dataStore = ServiceLocator.Get<IModelDataStore>();

                    TestName testName = (TestName) contextualObjects.Single();
                    ModelTest test = dataStore.GetTest(testName);

                    if (test == null)
                        return;

                    if (test.EntryLocation == null)
                        return;

                    EventRouter.Publish(new JumpToDocumentLineRequestedEvent(test.EntryLocation.ModelCodeMember.FilePath, test.EntryLocation.MappedLineIndex + 1, 1));
                });
        }

        public bool CanExecute(object[] contextualObjects)
        {
            // Checks only the count; the cast in Execute relies on that one object being a
            // TestName, the only type this command declares.
            return contextualObjects.Length == 1;
        }

        public int Precedence => 40;

        public Image Image => ContextualCommandResources.RightArrow;
    }
}
