/*
 * Builds a tree of project, namespace-segment, fixture and test rows in one shared row set, so
 * each row is made once and later found by its id. For each test it finds or makes the project
 * row. It then adds a chain of namespace rows, or one default-namespace row when the namespace is
 * empty. Next comes the fixture row, and finally a test row unless the test is itself a fixture
 * test. Parents are added before their children because adding a row attaches it to its parent.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.TestTree.TreeRows;

namespace nCrunch.VSAddIn.UI.TestTree.GroupingStrategies
{
    public class ProjectNamespacesFixtureTestGroupingStrategy : NamespaceSegmentBasedGroupingStrategy
    {
        public override string ToString()
        {
            return "Namespace+Fixture Hierarchy";
        }

        public override void CreateTestTreeRows(IEnumerable<UIComponent> components, IList<UITest> tests, TestTreeRowSet rowSet)
        {
            // False keeps every component, not only failed ones, so each project gets a row.
            CreateProjectTreeRows(components, rowSet, false);

            foreach (var test in tests)
            {
                var row = rowSet.ExistingRowsById.TryGet(test.SnapshotComponent.UniqueName.ToString());
                if (row == null)
                    row = CreateProjectRow(rowSet, test.UIComponent);

                if (test.DiscoveryData.Namespace.IsEmptyOrNull())
                {
                    // The suffix keeps this row's id apart from the project row's id under the
                    // same unique name.
                    var defaultNamespaceUniqueId = $"{test.SnapshotComponent.UniqueName}_DefaultNamespace";
                    var defaultNamespaceRow = rowSet.ExistingRowsById.TryGet(defaultNamespaceUniqueId);
                    if (defaultNamespaceRow == null)
                    {
                        defaultNamespaceRow = new NamespaceRow("Default Namespace", null, row, test.UIComponent, true, defaultNamespaceUniqueId);
                        rowSet.AddRow(defaultNamespaceRow);
                    }
                    row = defaultNamespaceRow;
                }
                else
                {
                    row = CreateRowsForNamespaceSections(test, row, rowSet, test.UIComponent);
                }

                row = EnsureFixtureRowExists(test, row, rowSet);

                if (!test.TestName.IsFixtureTest)
                    CreateTestRow(test, row, rowSet);
            }
        }

        /// <summary>
        /// Removes the namespace prefix that matches the name of the component holding the test
        /// </summary>
        protected override IEnumerable<string> getNamespaceSections(UITest test, UIComponent applicableComponent)
        {
            // Example: DteName "MyLib" and namespace "MyLib.Core.Tests" give "MyLib.Core.Tests.",
            // which starts with "MyLib.", leaving "Core.Tests." and the sections Core and Tests.
            // The appended dot lets a namespace equal to "MyLib" strip to nothing.
            var assemblyPrefix = applicableComponent.DteName + ".";
            var testNamespace = test.DiscoveryData.Namespace + ".";
            var namespaceWithoutAssemblyName = testNamespace.StartsWith(assemblyPrefix) ? testNamespace.Substring(assemblyPrefix.Length) : test.DiscoveryData.Namespace;
            return namespaceWithoutAssemblyName.Split('.').Where(d => !d.IsEmptyOrNull());
        }
    }
}
