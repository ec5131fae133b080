/*
 * Carries two component sets for one pending update: every component to queue, and the components
 * that changed directly. CombineWith builds a new instance whose sets come from each set's own
 * CombineWith.
 */
using nCrunch.Client.Model.DelayedBuild;
using nCrunch.Core;

namespace nCrunch.Client.Model
{
    public class CombinableComponentUpdateData : ICombinable
    {
        public CombinableComponentUpdateData(CombinableHashSet<SnapshotComponent> allComponentsToQueue, CombinableHashSet<SnapshotComponent> updatedComponents)
        {
            AllComponentsToQueue = allComponentsToQueue;
            UpdatedComponents = updatedComponents;
        }

        public CombinableHashSet<SnapshotComponent> AllComponentsToQueue { get; private set; }
        public CombinableHashSet<SnapshotComponent> UpdatedComponents { get; private set; }

        public ICombinable CombineWith(ICombinable other)
        {
            // The cast throws InvalidCastException when other is a different type. A null other
            // passes the cast and then fails on the property access.
            var otherData = (CombinableComponentUpdateData)other;
            return new CombinableComponentUpdateData((CombinableHashSet<SnapshotComponent>)AllComponentsToQueue.CombineWith(otherData.AllComponentsToQueue), (CombinableHashSet<SnapshotComponent>)UpdatedComponents.CombineWith(otherData.UpdatedComponents));
        }
    }
}
