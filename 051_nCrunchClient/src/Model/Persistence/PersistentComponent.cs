/*
 * Captures one model component and its tests from an IModelDataStore by unique name. CopyFromModel
 * is the only way to create one because the constructor is private, and the two fields hold
 * whatever the store returns, with no null checks.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;

namespace nCrunch.Client.Model.Persistence
{
    [Serializable]
    public class PersistentComponent
    {
        private ModelComponent _component;
        private IList<ModelTest> _testsInComponent;

        public static PersistentComponent CopyFromModel(IModelDataStore modelDataStore, ComponentUniqueName componentUniqueName)
        {
            var component = modelDataStore.GetModelComponent(componentUniqueName);
            var testsInComponent = modelDataStore.GetAllTestsForComponent(componentUniqueName);

            return new PersistentComponent(component, testsInComponent);
        }

        private PersistentComponent(ModelComponent component, IList<ModelTest> testsInComponent)
        {
            _component = component;
            _testsInComponent = testsInComponent;
        }
    }
}
