/*
 * Runs extra engine initialisation, with a separate step for satellite process configuration.
 */
namespace nCrunch.Client
{
    public interface ISupplementaryEngineInitialiser
    {
        void PerformAdditionalInitialisation();
        void PerformSatelliteProcessConfigurationInitialisation();
    }
}
