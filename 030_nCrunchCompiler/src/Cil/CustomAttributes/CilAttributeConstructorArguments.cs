/*
 * Exposes an attribute's fixed constructor arguments as an enumerable, pairing the blob position
 * where they start with the constructor signature whose parameter types tell how each value is
 * read. The struct enumerator is returned directly, so a foreach over this type does not box it.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.CustomAttributes
{
    public struct CilAttributeConstructorArguments : IEnumerable<CilAttributeArgument>
    {
        public readonly CilAddress ArgumentsStartAddress;
        private readonly CilCustomAttribute _customAttribute;
        private readonly CilMethodSignature _constructorSignature;

        public CilAttributeConstructorArguments(CilAddress argumentsStartAddress, CilMethodSignature constructorSignature, CilCustomAttribute customAttribute)
        {
            ArgumentsStartAddress = argumentsStartAddress;
            _constructorSignature = constructorSignature;
            _customAttribute = customAttribute;
        }

        public CilAttributeConstructorArgumentEnumerator GetEnumerator()
        {
            return new CilAttributeConstructorArgumentEnumerator(ArgumentsStartAddress, _constructorSignature.Parameters.GetEnumerator(), _customAttribute);
        }

        IEnumerator<CilAttributeArgument> IEnumerable<CilAttributeArgument>.GetEnumerator()
        {
            // The interface versions box the struct enumerator, so they call
            // EnforceBoxingRestriction first.
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }
    }
}
