/*
 * Reads and edits the grid server references stored at two levels: computer-wide settings, and
 * solution settings that are used only when a solution is open. GetGridServerReferences merges
 * both lists and labels each entry with where it applies. The add and remove methods write the
 * changed arrays back through IClientSettingsBlock and then publish added or removed events. Every
 * call reads settings fresh from the ServiceLocator, so results reflect the stored values at that
 * moment.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Configuration;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;

namespace nCrunch.Client.Grid
{
    public class GridServerAddressConfiguration
    {
        /// <summary>
        /// Fixed at construction; when false, solution settings are neither read nor changed, and
        /// only the add path's ThisSolution branch ignores it.
        /// </summary>
        private bool _solutionOpen;

        public GridServerAddressConfiguration(bool solutionOpen)
        {
            _solutionOpen = solutionOpen;
        }

        /// <summary>
        /// Lists computer-only entries first, then the solution entries in their stored order. For
        /// computer {A, B} and solution {B, C}, it returns A as ThisComputer, B as
        /// ThisComputerAndThisSolution and C as ThisSolution. B takes its key, encryption flag and
        /// hash from the solution entry.
        /// </summary>
        public IList<AppliedGridServerReference> GetGridServerReferences()
        {
            List<AppliedGridServerReference> gridServerReferences = new List<AppliedGridServerReference>();

            var computer = ServiceLocator.Get<ClientSettings>().GridServerReferencesForComputer.Get();
            // With no solution open, the list is empty, so the intersection is empty and every
            // computer entry is labelled ThisComputer.
            var solution = _solutionOpen ? ServiceLocator.Get<ClientSettings>().GridServerReferencesForSolution.Get() : new GridServerReference[] { };
            // Addresses present at both levels; matching uses the address type's equality, and the
            // HashSet makes each lookup below a single probe.
            var computerAndSolution = computer.Select(r => r.Address).Intersect(solution.Select(r => r.Address)).ToHashSet();

            // Addresses shared with the solution are skipped here so they appear once, from the
            // solution loop.
            foreach (var reference in computer)
                if(!computerAndSolution.Contains(reference.Address))
                    gridServerReferences.Add(new AppliedGridServerReference(reference.Address, reference.AccessKey, GridServerAppliesTo.ThisComputer, reference.UseEncryption, reference.PublicKeyHash));

            foreach (var reference in solution)
            {
                if (computerAndSolution.Contains(reference.Address))
                    gridServerReferences.Add(new AppliedGridServerReference(reference.Address, reference.AccessKey, GridServerAppliesTo.ThisComputerAndThisSolution, reference.UseEncryption, reference.PublicKeyHash));
                else
                    gridServerReferences.Add(new AppliedGridServerReference(reference.Address, reference.AccessKey, GridServerAppliesTo.ThisSolution, reference.UseEncryption, reference.PublicKeyHash));
            }

            return gridServerReferences;
        }

        /// <summary>
        /// The AppliesTo value picks where the reference is stored. Any value other than
        /// ThisComputer or ThisSolution writes to the computer list, and also to the solution list
        /// when a solution is open. No duplicate check is made, and the added event is published on
        /// every path.
        /// </summary>
        public void AddGridServerReference(AppliedGridServerReference reference)
        {
            if(reference.AppliesTo == GridServerAppliesTo.ThisComputer)
            {
                var computer = ServiceLocator.Get<ClientSettings>().GridServerReferencesForComputer.Get().ToList();
                computer.Add(reference);

                // Computer-level references are written to the global settings target.
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().GridServerReferencesForComputer, new GlobalSettingsTarget()), computer.ToArray());
            }
            else if (reference.AppliesTo == GridServerAppliesTo.ThisSolution)
            {
                var solution = ServiceLocator.Get<ClientSettings>().GridServerReferencesForSolution.Get().ToList();
                solution.Add(reference);

                setGridServerReferencesForSolution(solution.ToArray());
            }
            else
            {
                var computer = ServiceLocator.Get<ClientSettings>().GridServerReferencesForComputer.Get().ToList();
                computer.Add(reference);

                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().GridServerReferencesForComputer, new GlobalSettingsTarget()), computer.ToArray());

                if(_solutionOpen)
                {
                    var solution = ServiceLocator.Get<ClientSettings>().GridServerReferencesForSolution.Get().ToList();
                    solution.Add(reference);

                    setGridServerReferencesForSolution(solution.ToArray());
                }
            }

            EventRouter.Publish(new GridAddressConfigAddedEvent(reference));
        }

        /// <summary>
        /// Stores the list on the snapshot target built with true, then sets null on the one built
        /// with false, always in that order.
        /// </summary>
        private void setGridServerReferencesForSolution(GridServerReference[] references)
        {
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().GridServerReferencesForSolution, new SnapshotSettingsTarget(true)), references);
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().GridServerReferencesForSolution, new SnapshotSettingsTarget(false)), null);
        }

        /// <summary>
        /// Writes the filtered computer list back, then the solution list if one is open. It
        /// publishes one removed event for each distinct requested address, whether or not any
        /// stored entry matched it.
        /// </summary>
        public void RemoveGridServers(IList<GridAddress> referencesToRemove)
        {
            List<GridAddress> addressesRemoved = new List<GridAddress>();

            var computerReferences = removeGridServersFromArray(ServiceLocator.Get<ClientSettings>().GridServerReferencesForComputer.Get(), referencesToRemove, addressesRemoved);
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().GridServerReferencesForComputer, new GlobalSettingsTarget()), computerReferences);

            if(_solutionOpen)
            {
                var solutionReferences = removeGridServersFromArray(ServiceLocator.Get<ClientSettings>().GridServerReferencesForSolution.Get(), referencesToRemove, addressesRemoved);
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().GridServerReferencesForSolution, new SnapshotSettingsTarget(false)), solutionReferences);
            }

            // Distinct is needed because each address is added once per filtered array, so twice
            // when a solution is open.
            foreach(var address in addressesRemoved.Distinct())
                EventRouter.Publish(new GridAddressConfigRemovedEvent(address));
        }

        /// <summary>
        /// Returns a new array without every entry whose address equals a requested one, and adds
        /// each requested address to addressesRemoved. For [A, B, A] and removal of A, it returns
        /// [B] and adds A once.
        /// </summary>
        private GridServerReference[] removeGridServersFromArray(GridServerReference[] serverReferenceArray, IList<GridAddress> serverAddressesToRemove, List<GridAddress> addressesRemoved)
        {
            var serverReferences = serverReferenceArray.ToList();

            foreach (var address in serverAddressesToRemove)
            {
                // RemoveAll drops every duplicate of the address, not just the first.
                serverReferences.RemoveAll(r => r.Address == address);
                addressesRemoved.Add(address);
            }

            return serverReferences.ToArray();
        }
    }
}
