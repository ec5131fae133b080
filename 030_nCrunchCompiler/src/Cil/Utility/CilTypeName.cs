/*
 * Holds a namespace and a type name and tests type references against them. Matches accepts only
 * references with no enclosing type whose namespace and name both equal the stored ones.
 */
using nCrunch.Compiler.Cil.Types;

namespace nCrunch.Compiler.Cil.Utility
{
    public struct CilTypeName
    {
        private readonly CilNullTerminatedString _typeNamespace;
        private readonly CilNullTerminatedString _typeName;

        public CilTypeName(string typeNamespace, string typeName)
        {
            _typeNamespace = new CilNullTerminatedString(typeNamespace);
            _typeName = new CilNullTerminatedString(typeName);
        }

        public bool Matches(CilTypeReference type)
        {
            if (type.EnclosingType.HasValue)
                return false;

            return type.Namespace == _typeNamespace &&
                   type.Name == _typeName;
        }
    }
}
