/*
 * Passes the type id of NCrunch.Framework's RequiresCapabilityAttribute to
 * CapabilitiesCrunchAttribute and adds no members of its own.
 */
using nCrunch.Compiler.Cil.Types;

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
    public class RequiredCapabilityCrunchAttribute : CapabilitiesCrunchAttribute
    {
        public static readonly ulong _requiredCapabilityAttribute = CilTypeIdGenerator.GenerateTypeId("NCrunch.Framework", "RequiresCapabilityAttribute");

        public RequiredCapabilityCrunchAttribute() : base(_requiredCapabilityAttribute)
        {
        }
    }
}
