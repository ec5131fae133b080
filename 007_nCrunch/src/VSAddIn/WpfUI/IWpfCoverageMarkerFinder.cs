/*
 * Looks up the coverage markers that open or close a scope, given its durable id.
 */
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.VSAddIn.WpfUI
{
    public interface IWpfCoverageMarkerFinder
    {
        WpfCoverageMarker FindMatchingScopeStartMarker(RdiScopeDurableId scopeId);
        WpfCoverageMarker FindMatchingScopeEndMarker(RdiScopeDurableId scopeId);
    }
}
