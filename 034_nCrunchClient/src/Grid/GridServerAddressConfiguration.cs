/*
 * Merges the grid server references saved for this computer and for the open solution into one
 * list, each entry tagged with the scope it applies to. It also writes new references to the
 * settings store that matches their scope, and removes addresses from both stores. Each add or
 * remove publishes an event through EventRouter once the settings have been written. The flag
 * given to the constructor decides whether the solution-level setting is read or written at all.
 */
namespace nCrunch.Client.Grid
{
    using System.Collections.Generic;
    using System.Linq;

    using nCrunch.Common;
    using nCrunch.Common.Containers;
    using nCrunch.Common.EventPiping;
    using nCrunch.Client.Settings;
    using nCrunch.Core.Configuration;
    using nCrunch.Core.Grid;
    using nCrunch.Core.Settings;

    public class GridServerAddressConfiguration
    {
        /// <summary>
        /// When false, no solution-level setting is read or written; GetGridServerReferences treats
        /// the solution list as empty.
        /// </summary>
        private readonly bool _solutionOpen;

        public GridServerAddressConfiguration(bool solutionOpen)
        {
            _solutionOpen = solutionOpen;
        }

        public IList<AppliedGridServerReference> GetGridServerReferences()
        {
            var appliedReferences = new List<AppliedGridServerReference>();

            var globalReferencedServers = ServiceLocator.Get<ClientSettings>().GridServerReferencesForComputer.Get();
            var solutionReferencedServers = _solutionOpen ? ServiceLocator.Get<ClientSettings>().GridServerReferencesForSolution.Get() : new GridServerReference[0];

            // These are addresses present in both lists. Example: computer {A, B} and solution {B,
            // C} give shared {B}, so the result is A as ThisComputer, B as
            // ThisComputerAndThisSolution, and C as ThisSolution.
            var sharedServerAddresses = globalReferencedServers.Select(r => r.Address).Intersect(solutionReferencedServers.Select(r => r.Address)).ToHashSet(null);

            // A shared address is skipped here so that it appears only once. The solution's entry
            // then supplies its access key, encryption flag and key hash.
            foreach(var globalReference in globalReferencedServers)
            {
                if(!sharedServerAddresses.Contains(globalReference.Address))
                    appliedReferences.Add(new AppliedGridServerReference(globalReference.Address, globalReference.AccessKey, GridServerAppliesTo.ThisComputer, globalReference.UseEncryption, globalReference.PublicKeyHash));
            }

            foreach(var solutionReference in solutionReferencedServers)
            {
                if(sharedServerAddresses.Contains(solutionReference.Address))
                    appliedReferences.Add(new AppliedGridServerReference(solutionReference.Address, solutionReference.AccessKey, GridServerAppliesTo.ThisComputerAndThisSolution, solutionReference.UseEncryption, solutionReference.PublicKeyHash));
                else
                    appliedReferences.Add(new AppliedGridServerReference(solutionReference.Address, solutionReference.AccessKey, GridServerAppliesTo.ThisSolution, solutionReference.UseEncryption, solutionReference.PublicKeyHash));
            }

            return appliedReferences;
        }

        public void AddGridServerReference(AppliedGridServerReference reference)
        {
            // The reference is appended to the current list without checking whether its address
            // is already present.
            if (reference.AppliesTo == GridServerAppliesTo.ThisComputer)
            {
                var globalServers = ServiceLocator.Get<ClientSettings>().GridServerReferencesForComputer.Get().ToList();
                globalServers.Add(reference);

                ServiceLocator.Get<IClientSettingsBlock>()
                     .SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().GridServerReferencesForComputer, new GlobalSettingsTarget()), globalServers.ToArray());
            }
            else if (reference.AppliesTo == GridServerAppliesTo.ThisSolution)
            {
                // With no solution open, a ThisSolution reference is not stored anywhere, but the
                // added event below is still published.
                if(_solutionOpen)
                {
                    var solutionServers = ServiceLocator.Get<ClientSettings>().GridServerReferencesForSolution.Get().ToList();
                    solutionServers.Add(reference);
                    setGridServerReferencesForSolution(solutionServers.ToArray());
                }
            }
            else
            {
                var globalServers = ServiceLocator.Get<ClientSettings>().GridServerReferencesForComputer.Get().ToList();
                globalServers.Add(reference);

                ServiceLocator.Get<IClientSettingsBlock>()
                     .SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().GridServerReferencesForComputer, new GlobalSettingsTarget()), globalServers.ToArray());

                if(_solutionOpen)
                {
                    var solutionServers = ServiceLocator.Get<ClientSettings>().GridServerReferencesForSolution.Get().ToList();
                    solutionServers.Add(reference);
                    setGridServerReferencesForSolution(solutionServers.ToArray());
                }
            }

            EventRouter.Publish(new GridAddressConfigAddedEvent(reference));
        }

        /// <summary>
        /// Writes the list to the machine-wide solution snapshot target, then sets the
        /// non-machine-wide snapshot target to null.
        /// </summary>
        private void setGridServerReferencesForSolution(GridServerReference[] references)
        {
            ServiceLocator.Get<IClientSettingsBlock>()
                .SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().GridServerReferencesForSolution, new SnapshotSettingsTarget(MachinewideSettings: true)), references);

            ServiceLocator.Get<IClientSettingsBlock>()
                .SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().GridServerReferencesForSolution, new SnapshotSettingsTarget(MachinewideSettings: false)), null);
        }

        public void RemoveGridServers(IList<GridAddress> referencesToRemove)
        {
            var removed = new List<GridAddress>();

            // The computer-wide list is written back even when none of the given addresses were in
            // it.
            var globalServers = removeGridServersFromArray(ServiceLocator.Get<ClientSettings>().GridServerReferencesForComputer.Get(), referencesToRemove, removed);
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
                new TargetedSetting(ServiceLocator.Get<ClientSettings>().GridServerReferencesForComputer, new GlobalSettingsTarget()), 
                globalServers);

            if (_solutionOpen)
            {
                // The reduced solution list is written to the non-machine-wide snapshot target,
                // whereas setGridServerReferencesForSolution writes to the machine-wide target.
                var solutionServers = removeGridServersFromArray(ServiceLocator.Get<ClientSettings>().GridServerReferencesForSolution.Get(), referencesToRemove, removed);
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
                    new TargetedSetting(ServiceLocator.Get<ClientSettings>().GridServerReferencesForSolution, new SnapshotSettingsTarget(MachinewideSettings: false)), 
                    solutionServers);
            }

            // The helper records each requested address on every call, so an address would
            // otherwise appear twice when a solution is open. Events are raised for requested
            // addresses even if neither list held them.
            foreach (var address in removed.Distinct())
            {
                EventRouter.Publish(new GridAddressConfigRemovedEvent(address));
            }
        }

        /// <summary>
        /// Returns a copy of the array with every entry whose address matches a requested one
        /// removed. Each requested address is appended to addressesRemoved whether or not anything
        /// matched.
        /// </summary>
        private GridServerReference[] removeGridServersFromArray(GridServerReference[] serverReferenceArray, IList<GridAddress> serverAddressesToRemove, List<GridAddress> addressesRemoved)
        {
            var references = serverReferenceArray.ToList();

            foreach (var address in serverAddressesToRemove)
            {
                references.RemoveAll(r => r.Address == address);
                addressesRemoved.Add(address);
            }

            return references.ToArray();
        }
    }
}
