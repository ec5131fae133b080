/*
 * Registers shared services with the process-wide ServiceLocator. One method sets up engine-side
 * helpers and the other sets up settings objects for a satellite process. Both methods are
 * virtual, so a subclass can replace either step.
 */
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Core.Settings;
using nCrunch.Core.WorkspaceManagement;

namespace nCrunch.Client.EngineHosting
{
    public class DefaultSupplementaryEngineInitialiser : ISupplementaryEngineInitialiser
    {
        public virtual void PerformAdditionalInitialisation()
        {
            // Registers a DelayedWorkspaceCleaner built with a null constructor argument, so later
            // ServiceLocator lookups of that type return this one instance.
            ServiceLocator.Instance.AddInstance<DelayedWorkspaceCleaner>(new DelayedWorkspaceCleaner(null));
        }

        public virtual void PerformSatelliteProcessConfigurationInitialisation()
        {
            // Creates fresh client and core settings objects and registers them, so code in the
            // satellite process that resolves ClientSettings or CoreSettings gets these instances.
            var clientSettings = new ClientSettings();
            var coreSettings = new CoreSettings();

            ServiceLocator.Instance.AddInstance<ClientSettings>(clientSettings);
            ServiceLocator.Instance.AddInstance<CoreSettings>(coreSettings);
        }
    }
}
