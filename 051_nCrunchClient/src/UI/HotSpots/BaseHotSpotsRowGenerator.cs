/*
 * Chooses the model components that hot spots rows are built from; the test-project flag is read
 * from client settings once, at construction, and can be changed afterwards.
 */
using nCrunch.Client.Model;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Core.Settings;
using System.Linq;

namespace nCrunch.Client.UI.HotSpots
{
    public class BaseHotSpotsRowGenerator
    {
        public BaseHotSpotsRowGenerator()
        {
            ShowTestProjects = ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Get();
        }

        public bool ShowTestProjects { get; set; }

        protected ModelComponent[] ApplicableComponents( IModelDataStore model )
        {
            if ( model == null )
                return null;

            // Drops null components and components without a snapshot; with the flag off, keeps
            // only non-test components that have a test framework selection.
            return model.GetAllComponents().Where( c => c?.SnapshotComponent != null && ( ShowTestProjects || c.SnapshotComponent?.TestFrameworkSelection != null && !c.SnapshotComponent.IsTestProject ) ).ToArray();
        }

        protected static IModelDataStore GetModelData()
        {
            return ServiceLocator.Get<IModelDataStore>();
        }
    }
}
