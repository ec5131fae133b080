/*
 * Passes the type id of ExclusivelyUsesAttribute to ResourceUsageCrunchAttribute, which holds all
 * of its extraction logic.
 */
using nCrunch.Compiler.Cil.Types;

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
    public class ExclusivelyUsesCrunchAttribute : ResourceUsageCrunchAttribute
    {
        public static readonly ulong _exclusiveAttributeId = CilTypeIdGenerator.GenerateTypeId("NCrunch.Framework", "ExclusivelyUsesAttribute");

        public ExclusivelyUsesCrunchAttribute() : base(_exclusiveAttributeId)
        {
        }
    }
}
