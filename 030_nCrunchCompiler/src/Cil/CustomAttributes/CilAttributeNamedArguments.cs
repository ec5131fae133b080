/*
 * Presents the named-arguments section of an attribute blob as an enumerable: a 2-byte count at
 * the start address, followed by that many named arguments. Count is read from the blob again on
 * each access, and the enumerator begins two bytes in, just past the count.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.CustomAttributes
{
    public struct CilAttributeNamedArguments : IEnumerable<CilAttributeNamedArgument>
    {
        private readonly CilAddress _argumentsStartAddress;
        private readonly CilCustomAttribute _customAttribute;
        private readonly CilMethodSignature _constructorSignature;

        public CilAttributeNamedArguments(CilAddress argumentsStartAddress, CilMethodSignature constructorSignature, CilCustomAttribute customAttribute)
        {
            _argumentsStartAddress = argumentsStartAddress;
            _constructorSignature = constructorSignature;
            _customAttribute = customAttribute;
        }

        public uint Count { get { return _argumentsStartAddress.ReadUInt16(); } }

        public CilAttributeNamedArgumentEnumerator GetEnumerator()
        {
            return new CilAttributeNamedArgumentEnumerator(_argumentsStartAddress + 2, Count, _customAttribute);
        }

        /// <summary>
        /// The interface paths box the struct enumerator, so they call EnforceBoxingRestriction
        /// first; a foreach over this type uses the struct GetEnumerator instead.
        /// </summary>
        IEnumerator<CilAttributeNamedArgument> IEnumerable<CilAttributeNamedArgument>.GetEnumerator()
        {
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
