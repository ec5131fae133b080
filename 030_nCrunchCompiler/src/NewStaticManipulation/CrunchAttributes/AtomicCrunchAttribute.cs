/*
 * Decides whether the current fixture is atomic: it is when AtomicAttribute appears on the
 * assembly or on the fixture type, and member-level attributes are ignored.
 */
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.NewStaticManipulation.CrunchAttributes;

namespace nCrunch.Compiler.NewStaticManipulation.CrunchAttributes
{
    public class AtomicCrunchAttribute : CrunchAttribute
    {
        public static readonly ulong _atomicAttributeId = CilTypeIdGenerator.GenerateTypeId("nCrunch.Plugins", "AtomicAttribute");

        /// <summary>
        /// Set by an assembly-level attribute and never cleared by ResetForFixture. Once set, every
        /// later fixture reads as atomic.
        /// </summary>
        private bool _ignore;
        private bool _atomicFixture;

        public AtomicCrunchAttribute() : base(_atomicAttributeId)
        {
        }

        /// <summary>
        /// Clears only the fixture-level flag, so the assembly-level result carries over to the
        /// next fixture.
        /// </summary>
        public override void ResetForFixture(CilTypeDefinition fixtureType)
        {
            base.ResetForFixture(fixtureType);

            _fixtureType = fixtureType;
            _atomicFixture = false;
        }

        /// <summary>
        /// True when either the fixture type or the assembly carried the attribute.
        /// </summary>
        public bool IsAtomic
        {
            get
            {
                if (_atomicFixture)
                    return true;

                return _ignore;
            }
        }

        public override void ExtractAssemblyLevelAttributeData(CilAssembly assembly, CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId == _atomicAttributeId)
                _ignore = true;
        }

        public override void ExtractMemberLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
        }

        public override void ExtractTypeLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId == _atomicAttributeId)
                _atomicFixture = true;
        }
    }
}
