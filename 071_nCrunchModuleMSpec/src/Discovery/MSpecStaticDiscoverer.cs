/*
 * Plugs the static finder into MSpec discovery through GetSpecFinder.
 */
namespace nCrunch.Module.MSpec.Discovery
{
    public class MSpecStaticDiscoverer : MSpecDiscoverer
    {
        protected override MSpecFinder GetSpecFinder()
        {
            return new MSpecStaticFinder();
        }
    }
}
