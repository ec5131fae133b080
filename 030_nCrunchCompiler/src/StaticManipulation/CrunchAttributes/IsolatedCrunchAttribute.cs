/*
 * Derives an isolation tag for each test from NCrunch.Framework's IsolatedAttribute. A marked
 * member yields the test name, and a marked fixture or assembly yields the fixture full name plus
 * a dot. Without any marking the tag is null. At member and fixture level the first matching
 * attribute sets the tag and later ones are ignored. ResetForFixture must run before type
 * extraction, and ResetForTest before member extraction, because each supplies the fixture type or
 * test the tag is built from.
 */
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Types;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
    public class IsolatedCrunchAttribute : CrunchAttribute
    {
        private static readonly ulong _isolatedAttributeId = CilTypeIdGenerator.GenerateTypeId("NCrunch.Framework", "IsolatedAttribute");

        public IsolatedCrunchAttribute()
            : base(_isolatedAttributeId)
        {
        }

        /// <summary>
        /// Stays true once set; nothing in this class clears it.
        /// </summary>
        private bool _assemblyMarkedWithIsolated;
        private string _memberIsolationTag;
        private string _typeIsolationTag;
        private CilTypeDefinition _fixtureType;

        /// <summary>
        /// Only the member tag is cleared here; the assembly flag holds for every fixture after the
        /// assembly is read.
        /// </summary>
        public override void ResetForTest(FrameworkTest test)
        {
            base.ResetForTest(test);
            _memberIsolationTag = null;
        }

        public override void ResetForFixture(CilTypeDefinition fixtureType)
        {
            base.ResetForFixture(fixtureType);
            // A marked assembly tags every fixture, including one that carries no attribute.
            _typeIsolationTag = _assemblyMarkedWithIsolated ? fixtureType.FullName + "." : null;
            _fixtureType = fixtureType;
        }

        /// <summary>
        /// A member tag wins over the fixture tag. For fixture "Ns.Fixture" with no member marking,
        /// the tag is "Ns.Fixture.".
        /// </summary>
        public string IsolationTag => _memberIsolationTag ?? _typeIsolationTag;

        public override void ExtractAssemblyLevelAttributeData(CilAssembly assembly, CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId == _isolatedAttributeId)
            {
                _assemblyMarkedWithIsolated = true;
            }
        }

        public override void ExtractMemberLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            // The first tag set for this test is kept.
            if (_memberIsolationTag != null)
                return;

            if (attributeTypeId == _isolatedAttributeId)
            {
                // Uses the test stored by ResetForTest, so member extraction must follow that
                // reset.
                _memberIsolationTag = _test.TestName.ToString();
            }
        }

        public override void ExtractTypeLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (_typeIsolationTag != null)
                return;

            // When the assembly is marked, the fixture reset has set the tag already.
            if (attributeTypeId == _isolatedAttributeId)
            {
                // Uses the fixture stored by ResetForFixture.
                _typeIsolationTag = _fixtureType.FullName + ".";
            }
        }
    }
}
