/*
 * Builds a project, namespace, fixture and test tree with one namespace row per project that holds
 * the full namespace, not split into segments. It walks the levels top-down, reusing existing
 * group rows by id and always recreating the test row. A fixture-level test stops at three levels
 * and maps onto its fixture row. Created rows are reported in newOrUpdatedRows and passed to
 * parent tracking.
 */
using nCrunch.Client.Model;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.TestExecution;
using System;
using System.Collections.Generic;

namespace nCrunch.Client.UI.TestTree.GroupingStrategies
{
    public class ProjectNamespaceFixtureTestGroupingStrategy : TestTreeGroupingStrategy
    {
        public override string ToString()
        {
            return "Project, Namespace, Fixture, Test";
        }

        protected override bool ProjectFailuresOnly => false;

        public override void AddOrUpdateTest(ModelTest test, TestDiscoveryData previousTestDiscoveryData, TreeGridRowCollection rowSet, TestTreeDataFilter filter, HashSet<TestTreeRow> potentiallyChangedParents, List<TestTreeRow> newOrUpdatedRows)
        {
            TestTreeRow parentRow = null;
            // Example: a test in fixture F produces project, namespace, F and test rows. F itself
            // walks only project, namespace and F.
            int treeLevels = test.TestName.IsFixtureTest ? 3 : 4; // Fixtures are only three levels (project + namespace + fixture), tests are 4 (project + namespace + fixture + test)

            for (int treeLevel = 0; treeLevel < treeLevels; treeLevel++)
            {
                string rowId = getIdForTestRow(treeLevel, test);
                TestTreeRow row;

                // At level 3 the lookup is skipped, so each call replaces the test row with a
                // fresh one.
                if (treeLevel == 3 || (row = (TestTreeRow)rowSet.GetRowById(rowId)) == null)
                {
                    row = createRowForTreeLevel(treeLevel, test, parentRow, rowId);
                    rowSet.AddOrReplaceRow(row);
                    IdentifyPotentiallyChangedParents(row, potentiallyChangedParents);

                    newOrUpdatedRows.Add(row);
                }

                parentRow = row;
            }
        }

        private string getIdForTestRow(int treeLevel, ModelTest test)
        {
            string rowId = null;

            switch (treeLevel)
            {
                case 0: rowId = test.ModelComponent.SnapshotComponent.UniqueName.ToString().ToLower(); break;
                // The namespace id joins the display name and the component's unique name with
                // '\0', so the same namespace in two projects gets two rows. Unlike the project id
                // at level 0, this name is not lowercased.
                case 1: rowId = getFriendlyNamespaceName(test) + '\0' + test.ModelComponent.SnapshotComponent.UniqueName.ToString(); break;
                case 2: rowId = test.TestName.TestFixtureName.UniqueId; break;
                default: rowId = test.TestName.UniqueId; break;
            }

            return rowId;
        }

        private static string getFriendlyNamespaceName(ModelTest test)
        {
            // The label and the id both use this text, so the same fallback groups every
            // namespace-less test in a project.
            return (test.DiscoveryData.Namespace).ToStringWithNullTolerance("(no namespace)");
        }

        private TestTreeRow createRowForTreeLevel(int treeLevel, ModelTest test, TestTreeRow parentRow, string id)
        {
            switch (treeLevel)
            {
                case 0: return new ProjectRow(test.ModelComponent);
                // The component name comes from the level 0 project row created or found just
                // before. The cast expects that row's contextual object to be a
                // ComponentUniqueName.
                case 1: return new NamespaceRow(getFriendlyNamespaceName(test), test.DiscoveryData.Namespace, parentRow, (ComponentUniqueName)parentRow.GetContextualObject(), null, false, id);
                // The row is built from the fixture fetched from DataStore, not from the test, so
                // all tests of a fixture hang under one shared row.
                case 2: return new FixtureRow(DataStore.GetTest(test.TestName.TestFixtureName), parentRow, id, true);
                case 3: return new TestRow(test, parentRow, id, false);
                default: throw new ApplicationException("No mapping for tree level: " + treeLevel);
            }
        }
    }
}
