/*
 * Jumps the editor to the source line behind a selected ScopeLine. Inside queued engine work, it
 * takes the first selected scope line and publishes a JumpToDocumentLineRequestedEvent for its
 * document path at column 1. Its precedence of 1000 is far above every other command here, and any
 * non-empty selection enables it.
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
    public class GoToScopeCommand : IContextualCommand
    {
        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[]
                   {
                       typeof (ScopeLine),
                   };
        }

        public string GetName(object[] contextualObjects, string adjective)
        {
            return string.Format("Go to{0}source line", adjective);
        }

        public string SubmenuName => null;

        public void Execute(object[] contextualObjects)
        {
            EngineActionRequester.QueueCodeWithinEngine(
                () =>
                {
                    IModelDataStore dataStore = ServiceLocator.Get<IModelDataStore>();

                    var contextualLine = contextualObjects.Cast<ScopeLine>().First();
                    EventRouter.Publish(new JumpToDocumentLineRequestedEvent(contextualLine.DocumentFilePath, contextualLine.LineIndex + 1, 1));
                });
        }

        public bool CanExecute(object[] contextualObjects)
        {
            return contextualObjects.Length != 0;
        }

        public int Precedence => 1000;

        public Image Image => ContextualCommandResources.RightArrow;
    }
}
