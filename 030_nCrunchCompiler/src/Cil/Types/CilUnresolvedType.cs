/*
 * Wraps a length-prefixed type name that may carry an assembly suffix after a comma, and splits it
 * into type and assembly parts.
 */
using nCrunch.Common;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Types
{
    public struct CilUnresolvedType
    {
        public readonly CilLengthPrefixedString TypeName;

        public CilUnresolvedType(CilLengthPrefixedString typeName)
        {
            TypeName = typeName;
        }

        public string GetTypeNameWithoutAssemblySuffix()
        {
            var name = TypeName.ToString();
            if (!name.Contains(","))
            {
                return name;
            }

            return name.GetAllTextBeforeSubstring(",");
        }

        public string GetAssemblyShortName()
        {
            var name = TypeName.ToString();
            if (!name.Contains(","))
            {
                return null;
            }

            return name.GetAllTextAfterSubstring(", ").GetAllTextBeforeSubstring(",");
        }

        public override string ToString() => TypeName.ToString();
    }
}
