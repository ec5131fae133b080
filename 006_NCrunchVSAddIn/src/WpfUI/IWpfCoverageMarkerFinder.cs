/*
 * Declares finding the coverage markers where a scope, given by durable id, starts and ends.
 */
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.VSAddIn.WpfUI
{
  public interface IWpfCoverageMarkerFinder
  {
    WpfCoverageMarker FindMatchingScopeStartMarker( RdiScopeDurableId scopeId );
    WpfCoverageMarker FindMatchingScopeEndMarker( RdiScopeDurableId scopeId );
  }
}
