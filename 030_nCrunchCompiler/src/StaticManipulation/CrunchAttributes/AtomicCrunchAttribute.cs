/*
 * Tracks whether the NCrunch.Framework AtomicAttribute is present, either on the assembly or on
 * the fixture type currently being read. It does this by comparing each attribute's generated type
 * id with one precomputed id.
 */
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Types;

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
    public class AtomicCrunchAttribute : CrunchAttribute
    {
        public static readonly ulong _atomicAttributeId = CilTypeIdGenerator.GenerateTypeId("NCrunch.Framework", "AtomicAttribute");

        private bool _assemblyIsAtomic;
        private bool _typeIsAtomic;

        public AtomicCrunchAttribute() : base(_atomicAttributeId)
        {
        }

        /// <summary>
        /// Clears only the type-level flag. The assembly-level flag survives fixture resets, so one
        /// assembly attribute marks every later fixture atomic.
        /// </summary>
        public override void ResetForFixture(CilTypeDefinition fixtureType)
        {
            base.ResetForFixture(fixtureType);
            _typeIsAtomic = false;
        }

        /// <summary>
        /// True when either the current fixture or the assembly carries the attribute.
        /// </summary>
        public bool IsAtomic => _typeIsAtomic || _assemblyIsAtomic;

        public override void ExtractAssemblyLevelAttributeData(CilAssembly assembly, CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId == _atomicAttributeId)
                _assemblyIsAtomic = true;
        }

        /// <summary>
        /// Member-level attributes are ignored, so atomicity cannot be set on a single test.
        /// </summary>
        public override void ExtractMemberLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
        }

        public override void ExtractTypeLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId == _atomicAttributeId)
                _typeIsAtomic = true;
        }
    }
}
