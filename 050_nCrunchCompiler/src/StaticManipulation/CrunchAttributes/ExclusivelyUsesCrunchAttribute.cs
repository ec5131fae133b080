/*
 * Binds ResourceUsageCrunchAttribute to NCrunch.Framework's ExclusivelyUsesAttribute by passing
 * that attribute's generated type id to the base constructor.
 */
#region Using directives

using nCrunch.Compiler.Cil.Types;

#endregion

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
    public class ExclusivelyUsesCrunchAttribute : ResourceUsageCrunchAttribute
    {
        public ExclusivelyUsesCrunchAttribute() : base(_exclusiveAttributeId) {}
        
        public static readonly ulong _exclusiveAttributeId = CilTypeIdGenerator.GenerateTypeId("NCrunch.Framework", "ExclusivelyUsesAttribute");
    }
}
