/*
 * Holds model components that were pulled out of the model, keyed by unique name, so they can be
 * handed back later. Components are stored only while the engine is enabled. A fetch hands out a
 * component once and then forgets it. A system-disable event clears the trace output of every held
 * component's tests and empties the store.
 */
using System.Collections.Generic;
using nCrunch.Client.EngineHosting;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.Events;

namespace nCrunch.Client.Model
{
    public class ExtractedComponentContainer
    {
        /// <summary>
        /// An entry is removed on its first successful fetch, so each stored component can be
        /// handed out only once.
        /// </summary>
        private IDictionary<ComponentUniqueName, ExtractedModelComponent> _retainedStateByComponent = new Dictionary<ComponentUniqueName, ExtractedModelComponent>();

        private bool _systemEnabled;

        public ExtractedComponentContainer()
        {       
            EventRouter.SubscribeTo<EngineEnabledEvent>(e => { _systemEnabled = true; });
            EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled);
        }

        public void StoreExtractedComponent(ExtractedModelComponent modelComponent)
        {
            // Before the engine-enabled event arrives, or after a disable, calls return without
            // storing anything.
            if (!_systemEnabled)
                return;

            // The first component stored under a name wins, and later ones are ignored until it
            // has been fetched.
            if (_retainedStateByComponent.ContainsKey(modelComponent.ComponentUniqueName))
                return;

            Logger.LogLine("Storing state for component: " + modelComponent.ComponentUniqueName);

            _retainedStateByComponent[modelComponent.ComponentUniqueName] = modelComponent;
        }

        public ExtractedModelComponent FetchRetainedState(ComponentUniqueName componentUniqueName)
        {
            var retainedComponent = _retainedStateByComponent.TryGet(componentUniqueName);
            if (retainedComponent != null)
            {
                _retainedStateByComponent.Remove(componentUniqueName);
            }

            return retainedComponent;
        }

        private void systemDisabled(SystemDisabledEvent e)
        {
            _systemEnabled = false;
            foreach (var retainedState in _retainedStateByComponent.Values)
            {
                retainedState.Clear();
            }

            _retainedStateByComponent.Clear();
        }
    }
}
