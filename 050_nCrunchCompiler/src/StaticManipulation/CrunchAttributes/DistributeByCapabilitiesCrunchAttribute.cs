/*
 * Binds CapabilitiesCrunchAttribute to NCrunch.Framework's DistributeByCapabilitiesAttribute by
 * passing that attribute's generated type id to the base constructor.
 */
#region Using directives

using nCrunch.Compiler.Cil.Types;

#endregion

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
    public class DistributeByCapabilitiesCrunchAttribute : CapabilitiesCrunchAttribute
    {
        public DistributeByCapabilitiesCrunchAttribute() : base(_distributeByCapabilitiesAttribute) { }

        public static readonly ulong _distributeByCapabilitiesAttribute = CilTypeIdGenerator.GenerateTypeId("NCrunch.Framework", "DistributeByCapabilitiesAttribute");
    }
}
