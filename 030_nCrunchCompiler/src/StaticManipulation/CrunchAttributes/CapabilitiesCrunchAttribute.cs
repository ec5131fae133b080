/*
 * Collects capability strings for the attribute type whose id is given to the constructor, and
 * merges them for each test. Assembly values accumulate for the lifetime of the object. Fixture
 * values are cleared at each fixture reset. ResetForTest rebuilds the working list as assembly
 * values followed by fixture values. Member-level values are appended straight into that working
 * list, so they must be extracted after ResetForTest for the same test, or the reset discards
 * them.
 */
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Types;
using nCrunch.TestExecution;
using System;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
    public abstract class CapabilitiesCrunchAttribute : CrunchAttribute
    {
        private List<string> _assemblyCapabilities;
        private List<string> _fixtureCapabilities;
        private List<string> _capabilities;

        public CapabilitiesCrunchAttribute(ulong attributeTypeId) : base(attributeTypeId)
        {
            _capabilities = new List<string>(4);
            _assemblyCapabilities = new List<string>(4);
            _fixtureCapabilities = new List<string>(4);
        }

        public override void ResetForTest(FrameworkTest test)
        {
            base.ResetForTest(test);

            // Rebuilds from scratch, so member values from the previous test never leak into this
            // one.
            _capabilities.Clear();
            _capabilities.AddRange(_assemblyCapabilities);
            _capabilities.AddRange(_fixtureCapabilities);
        }

        public override void ResetForFixture(CilTypeDefinition fixtureType)
        {
            base.ResetForFixture(fixtureType);
            _fixtureCapabilities.Clear();
        }

        public List<string> GetCapabilities()
        {
            // Drops null entries, removes every semicolon, then removes case-insensitive
            // duplicates. For example, "GPU", "gpu;" and null produce a single entry.
            return _capabilities.Where(r => r != null).Select(r => r.Replace(";", "")).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public override void ExtractAssemblyLevelAttributeData(CilAssembly assembly, CilCustomAttribute attribute, ulong attributeTypeId)
        {
            // Assembly-level values go to a list that no reset clears.
            if (attributeTypeId == _attributeTypeId)
                TryGetAttributeConstructorValues(attribute, _assemblyCapabilities);
        }

        public override void ExtractMemberLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            // Member-level values go directly into the per-test list, which ResetForTest has
            // already seeded.
            if (attributeTypeId == _attributeTypeId)
                TryGetAttributeConstructorValues(attribute, _capabilities);
        }

        public override void ExtractTypeLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            // Type-level values go to the fixture list, which is emptied by ResetForFixture.
            if (attributeTypeId == _attributeTypeId)
                TryGetAttributeConstructorValues(attribute, _fixtureCapabilities);
        }
    }
}
