/*
 * Points the base enabler at the Rider supplementary engine initialiser.
 */
using nCrunch.VSAddIn;

namespace nCrunch.RiderIntegration;

internal class RiderSystemEnabler : SystemEnabler
{
    public RiderSystemEnabler()
    {
        SupplementaryInitialiser = typeof(RiderSupplementaryEngineInitialiser);
    }
}
