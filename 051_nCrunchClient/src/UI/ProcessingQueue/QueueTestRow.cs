/*
 * Queue row for a task tied to a single test, exposing that test as its contextual object.
 * Double-clicking resolves the test again by name and opens its entry line.
 */
using System;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.ProcessingQueue
{
    [Serializable]
    public class QueueTestRow : QueueTaskRow
    {
        private readonly SimplifiedTest _test;

        public QueueTestRow(string id, SimplifiedTest test) : base(id)
        {
            _test = test;
        }

        /// <summary>
        /// Returns the test itself rather than the UITask the base class builds, so commands get
        /// the test.
        /// </summary>
        public override object GetContextualObject() => _test;

        public SimplifiedTest Test => _test;

        public override void DoubleClick()
        {
            base.DoubleClick();

            // Only the test name is captured, so the lookup runs against the data store's current
            // model when the queued code executes.
            var testName = _test.TestName;

            // The lookup and the publish run as code queued within the engine rather than directly
            // in the handler.
            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                var test = ServiceLocator.Get<IModelDataStore>().ResolveTestsWithCloning(new[] { testName }).FirstOrDefault();
                // If the name no longer resolves to a test, nothing is published and the
                // double-click does nothing.
                if (test != null)
                    EventRouter.Publish(new JumpToDocumentLineRequestedEvent(test.EntryLocation.ModelCodeMember.FilePath, test.EntryLocation.LineNumber, 1));
            });
        }
    }
}
