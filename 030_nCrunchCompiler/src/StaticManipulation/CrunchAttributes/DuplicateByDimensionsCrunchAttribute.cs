/*
 * Gathers dimension names from NCrunch.Framework's DuplicateByDimensionsAttribute at assembly,
 * fixture and member level. It follows the same order as the other list collectors: assembly
 * extraction once, then fixture reset and type extraction, then test reset and member extraction.
 * ResetForTest seeds Dimensions with assembly values followed by fixture values. Member-level
 * values are appended after them. Assembly values are never cleared and so apply to every later
 * fixture.
 */
using System.Collections.Generic;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Types;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
    public class DuplicateByDimensionsCrunchAttribute : CrunchAttribute
    {
        private static readonly ulong _attributeId = CilTypeIdGenerator.GenerateTypeId("NCrunch.Framework", "DuplicateByDimensionsAttribute");
        private List<string> _assemblyDimensions;
        private List<string> _fixtureDimensions;

        public DuplicateByDimensionsCrunchAttribute() : base(_attributeId)
        {
            Dimensions = new List<string>(4);
            _assemblyDimensions = new List<string>(4);
            _fixtureDimensions = new List<string>(4);
        }

        public List<string> Dimensions { get; private set; }

        /// <summary>
        /// Rebuilds Dimensions per test so values from a previous test's members do not remain.
        /// </summary>
        public override void ResetForTest(FrameworkTest test)
        {
            base.ResetForTest(test);
            Dimensions.Clear();
            Dimensions.AddRange(_assemblyDimensions);
            Dimensions.AddRange(_fixtureDimensions);
        }

        /// <summary>
        /// Clears only fixture dimensions; the base reset is not called.
        /// </summary>
        public override void ResetForFixture(CilTypeDefinition fixtureType)
        {
            _fixtureDimensions.Clear();
        }

        public override void ExtractAssemblyLevelAttributeData(CilAssembly assembly, CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId != _attributeId)
                return;

            TryGetAttributeConstructorValues(attribute, _assemblyDimensions);
        }

        public override void ExtractMemberLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId != _attributeId)
                return;

            // Appends directly to Dimensions, which is only correct after ResetForTest for the
            // current test.
            TryGetAttributeConstructorValues(attribute, Dimensions);
        }

        public override void ExtractTypeLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId != _attributeId)
                return;

            TryGetAttributeConstructorValues(attribute, _fixtureDimensions);
        }
    }
}
