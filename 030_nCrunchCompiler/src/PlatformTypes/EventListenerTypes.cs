/*
 * Holds the two listener type definitions, one for coverage events and one for RDI events, fixed
 * by the constructor since only it assigns the properties.
 */
using nCrunch.Compiler.Cil.Types;

namespace nCrunch.Compiler.PlatformTypes
{
    public class EventListenerTypes
    {
        public EventListenerTypes(CilTypeDefinition coverageEventListenerType, CilTypeDefinition rdiEventListenerType)
        {
            CoverageEventListenerType = coverageEventListenerType;
            RdiEventListenerType = rdiEventListenerType;
        }

        public CilTypeDefinition CoverageEventListenerType { get; private set; }
        public CilTypeDefinition RdiEventListenerType { get; private set; }
    }
}
