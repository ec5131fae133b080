/*
 * Context command that opens, or closes, a runtime data inspection overlay for a document line.
 * When the context holds an RdiOverlayInContext, Execute only publishes a close request for that
 * overlay's document. Otherwise it builds a scope frame identifier from the single selected line
 * and the test names, and publishes a request with the single Point. CanExecute checks the same
 * counts that Execute relies on, so the Single() calls succeed when Execute follows a true
 * CanExecute.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class OpenRdiScopeCommand : IContextualCommand
    {
        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[] { typeof(SelectedDocumentLine), typeof(TestName), typeof(Point), typeof(RdiOverlayInContext) };
        }

        public string GetName(object[] contextualObjects, string adjective)
        {
            return "Open RDI overlay to show values for this scope";
        }

        public string SubmenuName
        {
            get { return null; }
        }

        public void Execute(object[] contextualObjects)
        {
            // An existing overlay takes priority: closing it returns before any line, test or
            // point is read, so those objects may be absent in this case.
            var existingOverlay = contextualObjects.OfType<RdiOverlayInContext>().FirstOrDefault();
            if (existingOverlay != null)
            {
                EventRouter.Publish(new RdiOverlayCloseRequestedEvent(existingOverlay.DocumentFilePath));
                return;
            }

            var testNames = contextualObjects.OfType<TestName>();
            var line = contextualObjects.OfType<SelectedDocumentLine>().Single();

            // A single test name uses the single-test identifier constructor, while two or more
            // pass an array. A fresh Guid is created on every call, and uint.MaxValue is passed as
            // it stands.
            EventRouter.Publish(new RdiScopeFrameRequestedEvent(
                testNames.Count() == 1 ? new UiScopeFrameIdentifier(line, uint.MaxValue, testNames.Single()) : new UiScopeFrameIdentifier(line, uint.MaxValue, testNames.ToArray()),
                null,
                contextualObjects.OfType<Point>().Single(),
                Guid.NewGuid(),
                RdiScopeFrameIdentifier.Empty, RdiScopeDurableId.Empty, 
                default(RdiScopeFrameIdentifier),
                true));

        }

        public bool CanExecute(object[] contextualObjects)
        {
            if (contextualObjects.OfType<RdiOverlayInContext>().Any())
                return true;

            // The command needs exactly one line and exactly one Point, but one or more test
            // names. Zero test names disables it.
            if (contextualObjects.OfType<SelectedDocumentLine>().Count() != 1)
                return false;

            if (contextualObjects.OfType<TestName>().Count() == 0)
                return false;

            if (contextualObjects.OfType<Point>().Count() != 1)
                return false;

            return true;
        }

        public int Precedence
        {
            get
            {
                return 7;
            }
        }

        public Image Image
        {
            get { return ContextualCommandResources.RDILines; }
        }
    }

    /// <summary>
    /// Serializable context object that holds a document path. Its presence switches Execute to
    /// publishing a close request for that path.
    /// </summary>
    [Serializable]
    public class RdiOverlayInContext
    {
        public RdiOverlayInContext(nCrunch.Common.IO.FilePath documentFilePath)
        {
            DocumentFilePath = documentFilePath;
        }

        public nCrunch.Common.IO.FilePath DocumentFilePath { get; private set; }
    }
}
