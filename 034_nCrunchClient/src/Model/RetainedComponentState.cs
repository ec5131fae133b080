/*
 * Retains a component's tests and extracted coverage so they can later be applied to another
 * ModelComponent. The constructor captures coverage from the given component and maps each test's
 * covered lines forward. RestoreComponentState rebinds the tests to the new component, adds them
 * to the data store, infuses the coverage and pushes the tests' covered lines into referenced
 * components.
 */
using System.Collections.Generic;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Client.Model.Persistence;
using nCrunch.Common;

namespace nCrunch.Client.Model
{
    public class RetainedComponentState
    {
        private readonly ExtractedComponentCoverage _extractedComponentCoverage;
        private readonly IList<ModelTest> _testsWithinComponent;
        private ComponentUniqueName _componentUniqueName;

        public RetainedComponentState([NotNull] ModelComponent component, [NotNull] IList<ModelTest> testsWithinComponent, int totalTestsInSnapshot)
        {
            _testsWithinComponent = testsWithinComponent;
            _extractedComponentCoverage = ExtractedComponentCoverage.ExtractFromComponent(component, new TestNameIndex(totalTestsInSnapshot, null, null));
            SetComponentUniqueName(component.SnapshotComponent.UniqueName);
            // Both ordinary covered lines and exception lines of every retained test are mapped to
            // their latest version once, at capture time.
            foreach (var test in _testsWithinComponent)
            {
                foreach (var list in test.CoveredLinesOfCodeByComponentUniqueName)
                {
                    foreach (var link in list.Value)
                        link.Item.MapToLatestVersion();
                }
                foreach (var list in test.CoveredExceptionLinesByComponentUniqueName)
                {
                    foreach (var line in list.Value)
                        line.MapToLatestVersion();
                }
            }
        }

        public void RestoreComponentState(ModelComponent component, IList<ModelComponent> referencedComponents, IModelDataStore dataStore)
        {
            // Tests are rebound and added to the store first, so dataStore.AllTests already
            // contains them when coverage is infused.
            SetComponentModelPropertiesOnTests(component, dataStore);
            _extractedComponentCoverage.InfuseComponentWithCoverage(component, dataStore.AllTests);

            var coverageMerger = ServiceLocator.Get<ICodeCoverageMerger>();

            // Each referenced component receives the retained tests' covered lines; an empty list
            // applies nothing.
            foreach (var referencedComponent in referencedComponents)
                coverageMerger.ApplyTestCoveredLinesToComponent(_testsWithinComponent, referencedComponent);
        }

        private void SetComponentModelPropertiesOnTests(ModelComponent component, IModelDataStore dataStore)
        {
            foreach (var test in _testsWithinComponent)
            {
                test.SnapshotComponent = component.SnapshotComponent;
                test.ModelComponent = component;
                test.PreviouslyMappedLocation = null;

                var originalEntryLocation = test.EntryLocation;

                // Only tests that have an entry location have it moved to the new component.
                if (originalEntryLocation != null)
                {
                    // The new member is found by the old member's file path; if none matches, the
                    // test keeps its old entry location.
                    var newCodeMember = component.GetCodeMemberByFilePath(originalEntryLocation.ModelCodeMember.FilePath);
                    if (newCodeMember != null)
                        test.EntryLocation = new TestEntryLocation(newCodeMember, originalEntryLocation.CodeMemberVersion, originalEntryLocation.LineNumber);
                }

                // Every retained test is added, whether or not its entry location moved.
                dataStore.AddTest(test);
            }
        }

        public void Clear()
        {
            // Only trace output is emptied; the tests themselves stay in the list.
            foreach (var test in _testsWithinComponent)
            {
                if (test.ExecutionOutput != null)
                    test.ExecutionOutput.TraceOutput.Clear();
            }
        }

        public ComponentUniqueName ComponentUniqueName
        {
            get { return _componentUniqueName; }
        }

        private void SetComponentUniqueName(ComponentUniqueName value)
        {
            _componentUniqueName = value;
        }
    }
}
