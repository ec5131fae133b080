/*
 * Moves a component and its tests out of a model data store into a detached object and can later
 * put them back. Extraction removes each of the component's tests and then the component itself.
 * Restoring aligns the component with a snapshot component against the store's coverage database,
 * then re-adds the component followed by its tests. Clear drops the trace output from the held
 * tests' execution output.
 */
using System.Collections.Generic;
using nCrunch.Common;

namespace nCrunch.Client.Model
{
    public class ExtractedModelComponent
    {
        private readonly ModelComponent _component;
        private readonly IList<ModelTest> _extractedTests;

        public static ExtractedModelComponent ExtractFromModel(IModelDataStore modelDataStore, ModelComponent componentToExtract)
        {
            var extractedTests = modelDataStore.GetAllTestsForComponent(componentToExtract);
            foreach (var extractedTest in extractedTests)
            {
                modelDataStore.RemoveTest(extractedTest.TestName);
            }
            modelDataStore.RemoveComponent(componentToExtract.UniqueName);

            return new ExtractedModelComponent(componentToExtract, extractedTests);
        }

        private ExtractedModelComponent(ModelComponent component, IList<ModelTest> extractedTests)
        {
            _extractedTests = extractedTests;
            _component = component;
        }

        public ComponentUniqueName ComponentUniqueName => _component.UniqueName;

        public void RestoreToModel(IModelDataStore dataStore, ClientModelAlignmentAction alignmentAction, Core.SnapshotComponent snapshotComponent)
        {
            // Alignment runs before AddComponent, so the component goes back into the store
            // already matching the snapshot component.
            alignmentAction.AlignModelComponentWithSnapshotComponent(_component, snapshotComponent, dataStore.CoverageDatabase);

            dataStore.AddComponent(_component);

            foreach (var extractedTest in _extractedTests)
            {
                dataStore.AddTest(extractedTest);
            }
        }

        public void Clear()
        {
            foreach (var extractedTest in _extractedTests)
            {
                // Tests whose ExecutionOutput is null are skipped.
                extractedTest.ExecutionOutput?.TraceOutput.Clear();
            }
        }
    }
}
