/*
 * Binds ResourceUsageCrunchAttribute to NCrunch.Framework's InclusivelyUsesAttribute by passing
 * that attribute's generated type id to the base constructor.
 */
#region Using directives

using nCrunch.Compiler.Cil.Types;

#endregion

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
    public class InclusivelyUsesCrunchAttribute : ResourceUsageCrunchAttribute
    {
        public InclusivelyUsesCrunchAttribute() : base(_inclusiveAttributeId) {}

        public static readonly ulong _inclusiveAttributeId = CilTypeIdGenerator.GenerateTypeId("NCrunch.Framework", "InclusivelyUsesAttribute");
    }

}
