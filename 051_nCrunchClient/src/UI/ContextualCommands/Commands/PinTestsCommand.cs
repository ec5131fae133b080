/*
 * Context command that pins tests to the Tests Window. Inside queued engine code it keeps
 * namespaces and components as they are and adds the TestName of each SimplifiedTest. It resolves
 * these through the model data store into flattened tests, including fixtures and explicit tests,
 * and hands the result to ModelTestPinner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.Common.IO;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class PinTestsCommand : IContextualCommand
    {
        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[] { typeof(SimplifiedTest), typeof(ComponentUniqueName), typeof(UINamespace) };
        }

        public string GetName(object[] contextualObjects, string adjective)
        {
            // The plural flag counts every context object rather than only tests, so a single
            // namespace gives the singular wording.
            return "Pin" + adjective + StringExtensions.PluraliseWhere("test", contextualObjects.Length != 1) + " to Tests Window";
        }

        public string SubmenuName
        {
            get { return null; }
        }

        public void Execute(object[] contextualObjects)
        {
            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                // Each SimplifiedTest is replaced by its TestName before resolution, while
                // namespaces and components pass through unchanged. Objects of any other type are
                // dropped.
                var testCandidates = contextualObjects.Where(o => o is UINamespace || o is ComponentUniqueName).ToList();
                testCandidates.AddRange(contextualObjects.OfType<SimplifiedTest>().Select(t => t.TestName));

                new ModelTestPinner().PinTests(ServiceLocator.Get<IModelDataStore>().ResolveFlattenedTestsFromObjects(
                    testCandidates.ToArray(),
                    includeFixtures: true,
                    resolveExplicitTests: true));
            });
        }

        public bool CanExecute(object[] contextualObjects)
        {
            return (contextualObjects.OfType<SimplifiedTest>().Any() || contextualObjects.OfType<ComponentUniqueName>().Any() ||
                    contextualObjects.OfType<UINamespace>().Any());
        }

        public int Precedence
        {
            get { return 249; }
        }

        public Image Image { get { return ContextualCommandResources.Pin; } }
    }
}
