/*
 * Gathers names from NCrunch.Framework's CategoryAttribute at assembly, fixture and member level.
 * The expected call order is assembly extraction once, then for each fixture ResetForFixture and
 * type extraction, then for each test ResetForTest and member extraction. ResetForTest seeds
 * Categories with the assembly values and then the fixture values, and member values are appended
 * after them. The assembly list is never cleared, so it applies to every fixture and test that
 * follows.
 */
using System.Collections.Generic;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Types;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
    public class CategoryCrunchAttribute : CrunchAttribute
    {
        private static readonly ulong _categoryAttributeId = CilTypeIdGenerator.GenerateTypeId("NCrunch.Framework", "CategoryAttribute");
        private List<string> _assemblyCategories;
        private List<string> _fixtureCategories;

        public CategoryCrunchAttribute()
            : base(_categoryAttributeId)
        {
            Categories = new List<string>(4);
            _assemblyCategories = new List<string>(4);
            _fixtureCategories = new List<string>(4);
        }

        public List<string> Categories { get; private set; }

        /// <summary>
        /// Rebuilds Categories from scratch, so one test's member categories never carry into the
        /// next.
        /// </summary>
        public override void ResetForTest(FrameworkTest test)
        {
            base.ResetForTest(test);
            Categories.Clear();
            Categories.AddRange(_assemblyCategories);
            Categories.AddRange(_fixtureCategories);
        }

        /// <summary>
        /// Clears only the fixture-level list; the base reset is not called here.
        /// </summary>
        public override void ResetForFixture(CilTypeDefinition fixtureType)
        {
            _fixtureCategories.Clear();
        }

        public override void ExtractAssemblyLevelAttributeData(CilAssembly assembly, CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId != _categoryAttributeId)
                return;

            TryGetAttributeConstructorValues(attribute, _assemblyCategories);
        }

        public override void ExtractMemberLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId != _categoryAttributeId)
                return;
            // Writes straight into Categories, so it must run after ResetForTest for the same test
            // or the values are wiped.
            TryGetAttributeConstructorValues(attribute, Categories);
        }

        public override void ExtractTypeLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId != _categoryAttributeId)
                return;
            TryGetAttributeConstructorValues(attribute, _fixtureCategories);
        }
    }
}
