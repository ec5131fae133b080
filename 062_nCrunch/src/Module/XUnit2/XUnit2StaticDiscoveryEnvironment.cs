/*
 * Specializes the base discovery environment; its only change is that IsStatic always returns
 * true.
 */
using nCrunch.Module.XUnit2.Integration;

namespace nCrunch.Module.XUnit2
{
    public class XUnit2StaticDiscoveryEnvironment : XUnit2DiscoveryEnvironment
    {
        protected override bool IsStatic => true;
    }
}
