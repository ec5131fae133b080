/*
 * Gathers category names for each test from CategoryAttribute constructor arguments at assembly,
 * type and member level into the public Categories list. The assembly list persists, the type list
 * is cleared per fixture, and Categories is rebuilt per test.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Collections;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Types;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.NewStaticManipulation.CrunchAttributes
{
    public class CategoryCrunchAttribute : CrunchAttribute
    {
        private static readonly ulong _categoryAttributeId = CilTypeIdGenerator.GenerateTypeId("nCrunch.Plugins", "CategoryAttribute");

        private List<string> _fromAssemblyLevel;
        private List<string> _fromTypeLevel;
            
        public CategoryCrunchAttribute() : base(_categoryAttributeId)
        {
            Categories = new List<string>(4);
            _fromAssemblyLevel = new List<string>(4);
            _fromTypeLevel = new List<string>(4);
        }

        /// <summary>
        /// Rebuilds Categories as assembly entries followed by fixture entries. Member-level values
        /// are appended afterwards, so this must run before ExtractMemberLevelAttributeData for the
        /// same test.
        /// </summary>
        public override void ResetForTest(FrameworkTest test)
        {
            base.ResetForTest(test);

            Categories.Clear();
            Categories.AddRange(_fromAssemblyLevel);
            Categories.AddRange(_fromTypeLevel);
        }

        /// <summary>
        /// Clears only the type-level list; assembly-level entries stay for all fixtures.
        /// </summary>
        public override void ResetForFixture(CilTypeDefinition fixtureType)
        {
            _fromTypeLevel.Clear();
        }

        /// <summary>
        /// Entries are kept exactly as extracted, with no trimming, blank filtering or
        /// de-duplication.
        /// </summary>
        public List<string> Categories { get; private set; }

        public override void ExtractAssemblyLevelAttributeData(CilAssembly assembly, CilCustomAttribute attribute, ulong attributeTypeId)
        {   
            if (attributeTypeId == _categoryAttributeId)
                TryGetAttributeConstructorValues(attribute, _fromAssemblyLevel);
        }

        public override void ExtractMemberLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId == _categoryAttributeId)
                TryGetAttributeConstructorValues(attribute, Categories);
        }

        public override void ExtractTypeLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId == _categoryAttributeId)
                TryGetAttributeConstructorValues(attribute, _fromTypeLevel);
        }
    }
}
