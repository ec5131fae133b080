/*
 * Passes the type id of NCrunch.Framework's DistributeByCapabilitiesAttribute to
 * CapabilitiesCrunchAttribute and adds no members of its own.
 */
using nCrunch.Compiler.Cil.Types;

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
    public class DistributeByCapabilitiesCrunchAttribute : CapabilitiesCrunchAttribute
    {
        public static readonly ulong _distributeByCapabilitiesAttribute = CilTypeIdGenerator.GenerateTypeId("NCrunch.Framework", "DistributeByCapabilitiesAttribute");

        public DistributeByCapabilitiesCrunchAttribute() : base(_distributeByCapabilitiesAttribute)
        {
        }
    }
}
