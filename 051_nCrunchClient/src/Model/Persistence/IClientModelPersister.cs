/*
 * Exposes the persisted model data and saves it; the progress reporter buffer time defaults to
 * 200.
 */
namespace nCrunch.Client.Model.Persistence
{
    public interface IClientModelPersister
    {
        PersistentModelData ModelData { get; }
        void SaveData(PersistentModelData modelData, int progressReporterBufferTime = 200);
    }
}
