/*
 * Binds CapabilitiesCrunchAttribute to NCrunch.Framework's RequiresCapabilityAttribute by passing
 * that attribute's generated type id to the base constructor.
 */
#region Using directives

using nCrunch.Compiler.Cil.Types;

#endregion

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
    public class RequiredCapabilityCrunchAttribute : CapabilitiesCrunchAttribute
    {
        public RequiredCapabilityCrunchAttribute() : base(_requiredCapabilityAttribute) {}

        public static readonly ulong _requiredCapabilityAttribute = CilTypeIdGenerator.GenerateTypeId("NCrunch.Framework", "RequiresCapabilityAttribute");
    }
}
