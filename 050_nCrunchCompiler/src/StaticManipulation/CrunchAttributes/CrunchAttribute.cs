/*
 * Serves as the base for readers of NCrunch framework attributes, each bound to one attribute type
 * id given at construction. Callers pass each custom attribute with its type id to the assembly,
 * type or member Extract method, and each subclass keeps only the attributes that match its id.
 * ResetForFixture and ResetForTest mark the start of a new fixture or test.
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
	public abstract class CrunchAttribute
	{
		#region Constructors

		public CrunchAttribute(ulong attributeTypeId)
		{
			_attributeTypeId = attributeTypeId;
		}

		#endregion

		#region Fields

		protected ulong _attributeTypeId;
		protected FrameworkTest _test;
		protected CilTypeDefinition ft;

		#endregion

		#region Public members

		public bool CheckIsUsedByModule(CilModule module)
		{
			// The attribute counts as used when the module either references its type or defines
			// that type itself.
			return module.TypeRefTable.GetTypeReferenceById(_attributeTypeId).HasValue || module.TypeDefTable.ContainsTypeWithId(_attributeTypeId);
		}

		public virtual void ResetForTest(FrameworkTest test)
		{
			_test = test;
		}

		public virtual void ResetForFixture(CilTypeDefinition fixtureType)
		{
			ft = fixtureType;
		}

		public abstract void ExtractAssemblyLevelAttributeData(CilAssembly assembly, CilCustomAttribute attribute, ulong attributeTypeId);
		public abstract void ExtractTypeLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId);
		public abstract void ExtractMemberLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId);
	
		#endregion

		#region Protected members

		/// <summary>
		/// Adds each constructor argument to values, expanding string arrays and using ToString for
		/// anything else. Returns true when the attribute has any constructor argument at all, even
		/// an empty array.
		/// </summary>
		protected bool TryGetAttributeConstructorValues(CilCustomAttribute attribute, List<string> values)
		{
			bool foundValues = false;
			foreach (CilAttributeArgument argument in attribute.GetValue().ConstructorArguments)
			{
				foundValues = true;	
				object value = argument.Value;
				var arrayOfValues = value as string[];
				if (arrayOfValues != null)
                    values.AddRange(arrayOfValues);
                else
                    values.Add(value.ToString());
			}

			return foundValues;
		}

		#endregion
	}
}
