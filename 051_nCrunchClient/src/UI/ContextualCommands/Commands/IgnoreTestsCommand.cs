/*
 * Context-menu command that ignores tests. It accepts test names, simplified tests, components,
 * namespaces and categories, and its work runs as code queued into the engine. Inside that code,
 * one SelectorManipulator is shared by a TestIgnorer, which records ignore changes for each kind
 * of object present. Only when the manipulator reports updated components does the code apply the
 * changes, remove ignored tests from the processing queue and reflag tests, in that order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Common;
namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class IgnoreTestsCommand : IContextualCommand
    {
        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[] {typeof (TestName), typeof (SimplifiedTest), typeof (ComponentUniqueName), typeof (UINamespace), typeof (UICategory)};
        }

        public string GetName(object[] contextualObjects, string adjective)
        {
            // The flag is true whenever the TestName count is anything other than one. A
            // namespace-only selection, with zero TestNames, therefore also sets it.
            return "Ignore" + adjective + StringExtensions.PluraliseWhere("test", (contextualObjects.OfType<TestName>().Count() != 1));
        }

        public string SubmenuName
        {
            get { return null; }
        }

        public void Execute(object[] contextualObjects)
        {
            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                var processor = new IgnoreSelectorManipulation.SelectorManipulator();
                var ignorer = new TestIgnorer(processor);

                var names = contextualObjects.OfType<TestName>().ToArray();
                if (names.Any())
                {
                    ignorer.IgnoreTests(names);
                }

                var namespaceObjects = contextualObjects.OfType<UINamespace>().ToArray();
                if (namespaceObjects.Any())
                {
                    ignorer.IgnoreNamespaces(namespaceObjects);
                }

                var components = contextualObjects.OfType<ComponentUniqueName>().ToArray();
                if (components.Any())
                {
                    ignorer.IgnoreComponents(components);
                }

                var categories = contextualObjects.OfType<UICategory>().ToArray();
                if (categories.Any())
                {
                    ignorer.IgnoreCategories(categories);
                }

                // When GetUpdatedComponents is empty, the work ends here and skips applying
                // changes, removing tests from the queue and reflagging.
                if (!processor.GetUpdatedComponents().Any())
                {
                    return;
                }

                // The order is kept: selector changes are applied first, then ignored tests are
                // removed from the queue, then tests are reflagged.
                processor.ApplySelectorChanges();

                ignorer.RemoveIgnoredTestsFromProcessingQueue();

                var reflagger = new IgnoredTestIdentifier();
                reflagger.ReflagIgnoredTests();
            });
        }

        public bool CanExecute(object[] contextualObjects)
        {
            // A SimplifiedTest enables the command only when at least one is not already ignored,
            // while any component, namespace or category is enough. TestName objects alone never
            // enable it, even though Execute acts on them.
            return (contextualObjects.OfType<SimplifiedTest>().Any(t => !t.IsIgnored) ||
                    contextualObjects.OfType<ComponentUniqueName>().Any() ||
                    contextualObjects.OfType<UINamespace>().Any() ||
                    contextualObjects.OfType<UICategory>().Any());
        }

        public int Precedence
        {
            get { return 100; }
        }

        public Image Image
        {
            get { return ContextualCommandResources.Ignore; }
        }
    }
}
