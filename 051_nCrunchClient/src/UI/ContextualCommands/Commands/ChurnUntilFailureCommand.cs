/*
 * Offers a contextual command in the Advanced submenu that applies to selected tests, components,
 * namespaces or categories. Inside queued engine work, it expands the selection into individual
 * tests and publishes a ChurnModeActivatedEvent carrying their test names. Any non-empty selection
 * enables it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using StringExtensions = nCrunch.Common.StringExtensions;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class ChurnUntilFailureCommand : IContextualCommand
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
                typeof (ComponentUniqueName),
                typeof (UINamespace),
                typeof (UICategory),
            };
        }

        public int Precedence => 65;

        public string GetName(object[] contextualObjects, string adjective)
        {
            // Only TestName objects are counted, so a selection holding just a component or
            // namespace (zero test names) reads as plural. With exactly one test and adjective "
            // selected ", the label is "Churn selected test until it fails".
            var isMultiple = contextualObjects.OfType<TestName>().Count() != 1;
            return "Churn" + adjective + "test".PluraliseWhere(isMultiple) + " until " + (isMultiple ? "they fail" : "it fails");
        }

        public string SubmenuName => "&Advanced";

        public void Execute(object[] contextualObjects)
        {
            // Resolving and publishing run as queued engine work, not on the calling thread. The
            // data store flattens containers into their tests with both flags false, and only the
            // names are sent on.
            EngineActionRequester.QueueCodeWithinEngine(
                () => EventRouter.Publish(new ChurnModeActivatedEvent(ServiceLocator.Get<IModelDataStore>().ResolveFlattenedTestsFromObjects(contextualObjects, false, false).Select(t => t.TestName).ToArray())));
        }

        public bool CanExecute(object[] contextualObjects)
        {
            return contextualObjects.Any();
        }

        public Image Image => ContextualCommandResources.CircleArrowsGreen;
    }
}
