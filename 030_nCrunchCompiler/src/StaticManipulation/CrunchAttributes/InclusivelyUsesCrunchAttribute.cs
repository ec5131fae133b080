/*
 * Passes the type id of InclusivelyUsesAttribute to ResourceUsageCrunchAttribute, which holds all
 * of its extraction logic.
 */
using nCrunch.Compiler.Cil.Types;

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
    public class InclusivelyUsesCrunchAttribute : ResourceUsageCrunchAttribute
    {
        public static readonly ulong _inclusiveAttributeId = CilTypeIdGenerator.GenerateTypeId("NCrunch.Framework", "InclusivelyUsesAttribute");

        public InclusivelyUsesCrunchAttribute() : base(_inclusiveAttributeId)
        {
        }
    }
}
