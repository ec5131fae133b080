/*
 * Collects category names from NCrunch.Framework CategoryAttribute at assembly, fixture and test
 * level. Assembly and fixture categories are kept in private lists, and ResetForTest rebuilds
 * Categories from them. Member-level attributes then append to Categories, so member extraction
 * must follow ResetForTest. ResetForFixture clears only the fixture list, so it must run before
 * that fixture's type-level extraction.
 */
#region Using directives

using System.Collections.Generic;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Types;
using nCrunch.TestExecution;

#endregion

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
	public class CategoryCrunchAttribute : CrunchAttribute
	{
		#region Constructors

		public CategoryCrunchAttribute() : base(_categoryAttributeId)
		{
			Categories = new List<string>(4);
			_assemblyCategories = new List<string>(4);
			_fixtureCategories = new List<string>(4);
		}

		#endregion

		#region Fields

		private static readonly ulong _categoryAttributeId = CilTypeIdGenerator.GenerateTypeId("NCrunch.Framework", "CategoryAttribute");

		private List<string> _assemblyCategories;
		private List<string> _fixtureCategories;

		#endregion

		#region public members

		public override void ResetForTest(FrameworkTest test)
		{
			base.ResetForTest(test);
			// Clearing first keeps categories from the previous test from carrying over; assembly
			// categories come before fixture ones, and duplicates are kept.
			Categories.Clear();
			Categories.AddRange(_assemblyCategories);
			Categories.AddRange(_fixtureCategories);
		}

		public override void ResetForFixture(CilTypeDefinition fixtureType)
		{
			// Only the fixture list is cleared; assembly categories stay for every fixture.
			_fixtureCategories.Clear();
		}
		
		#endregion
		
		#region Properties

		public List<string> Categories { get; private set; }

		#endregion

		#region CrunchAttribute Members

		public override void ExtractAssemblyLevelAttributeData(CilAssembly assembly, CilCustomAttribute attribute, ulong attributeTypeId)
		{
			if (attributeTypeId == _categoryAttributeId)
				TryGetAttributeConstructorValues(attribute, _assemblyCategories);
		}

		public override void ExtractMemberLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
		{
			if (attributeTypeId == _categoryAttributeId)
				TryGetAttributeConstructorValues(attribute, Categories);
		}

		public override void ExtractTypeLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
		{
			if (attributeTypeId == _categoryAttributeId)
				TryGetAttributeConstructorValues(attribute, _fixtureCategories);
		}

		#endregion

	}
}
