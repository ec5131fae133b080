/*
 * Holds values that the UI shows for categories, namespaces, tasks and warnings. UICategory
 * selects the non-fixture tests in its category from a data store. UINamespace selects fixture
 * tests, filtered in turn by component, by category and by namespace, where the namespace must
 * match exactly or, for a segment, as a parent. UITask and UIWarning only carry their constructor
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    [Serializable]
    public class UICategory
    {
        public UICategory(string category)
        {
            Category = category;
        }

        public IList<ModelTest> GetTestsWithCategory(IModelDataStore dataStore)
        {
            // A null Category matches tests that have no categories at all. Fixture tests are
            // always excluded.
            return dataStore.AllTests.Where(t => !t.TestName.IsFixtureTest && (t.DiscoveryData.Categories.Contains(Category) || (Category == null && t.DiscoveryData.Categories.Length == 0))).ToList();
        }

        #region Properties

        public string Category { get; private set; }

        #endregion
    }

    [Serializable]
    public class UINamespace
    {
        public UINamespace(string namespaceName, ComponentUniqueName applicableComponent, string applicableCategory, bool isSegment)
        {
            Namespace = namespaceName;
            ApplicableComponent = applicableComponent;
            ApplicableCategory = applicableCategory;
            IsSegment = isSegment;
        }

        public IList<ModelTest> GetFixturesWithinNamespace(IModelDataStore dataStore)
        {
            // An Empty component means no component filter, so every test in the store is
            // searched.
            var allTestsBeingFilteredByComponent = ApplicableComponent != ComponentUniqueName.Empty ? dataStore.GetAllTestsForComponent(ApplicableComponent) : dataStore.AllTests;

            return allTestsBeingFilteredByComponent.Where(t => t.TestName.IsFixtureTest && ContainsTest(t)).ToList();
        }

        public bool ContainsTest(ModelTest test)
        {
            // Component and category filters come before any namespace comparison. An Empty
            // component or a null category skips its filter.
            if (ApplicableComponent != ComponentUniqueName.Empty && test.ModelComponent.UniqueName != ApplicableComponent)
            {
                return false;
            }

            if (ApplicableCategory != null && !test.DiscoveryData.Categories.Any(c => c == ApplicableCategory))
            {
                return false;
            }

            // An exact match, two null namespaces included, passes even when IsSegment is false.
            if (test.DiscoveryData.Namespace == Namespace)
            {
                return true;
            }

            if (IsSegment && test.DiscoveryData.Namespace != null && Namespace != null)
            {
                // Appending a dot stops partial-word prefixes: "A.B" matches "A.B.C", because
                // "A.B.C." starts with "A.B.", but it does not match "A.BC".
                return (test.DiscoveryData.Namespace + ".").StartsWith(Namespace + ".");
            }

            return false;
        }

        #region Properties

        public string Namespace { get; private set; }

        public bool IsSegment { get; private set; }

        public ComponentUniqueName ApplicableComponent { get; private set; }

        public string ApplicableCategory { get; private set; }

        #endregion
    }

    public class UITask
    {
        public UITask(Guid taskId, bool canKill)
        {
            TaskId = taskId;
            CanKill = canKill;
        }

        public Guid TaskId { get; private set; }
        public bool CanKill { get; private set; }
    }

    [Serializable]
    public class UIWarning
    {
        public UIWarning(ComponentUniqueName componentUniqueName, WarningId warningId, string hintText)
        {
            ComponentUniqueName = componentUniqueName;
            WarningId = warningId;
            HintText = hintText;
        }

        public ComponentUniqueName ComponentUniqueName { get; private set; }
        public WarningId WarningId { get; private set; }
        public string HintText { get; private set; }
        public bool IsHidden { get; private set; }
    }
}
