/*
 * Base for handlers that each follow one attribute type, named by its type id, at assembly, type
 * and member level. It keeps the current test and fixture type for subclasses to use. It also
 * provides a helper that turns constructor arguments into strings. Subclasses decide how values
 * from the three levels combine through their reset and extract overrides.
 */
using nCrunch.Compiler.Cil;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Types;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
    public abstract class CrunchAttribute
    {
        protected ulong _attributeTypeId;
        protected FrameworkTest _test;
        protected CilTypeDefinition _currentFixtureType;

        public CrunchAttribute(ulong attributeTypeId)
        {
            _attributeTypeId = attributeTypeId;
        }

        public abstract void ExtractAssemblyLevelAttributeData(CilAssembly assembly, CilCustomAttribute attribute, ulong attributeTypeId);

        public abstract void ExtractTypeLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId);

        public abstract void ExtractMemberLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId);

        /// <summary>
        /// True when the module references or defines the attribute type, so modules that do
        /// neither can be skipped.
        /// </summary>
        public bool CheckIsUsedByModule(CilModule module)
        {
            return module.TypeRefTable.GetTypeReferenceById(_attributeTypeId).HasValue
                || module.TypeDefTable.ContainsTypeWithId(_attributeTypeId);
        }

        public virtual void ResetForTest(FrameworkTest test)
        {
            _test = test;
        }

        public virtual void ResetForFixture(CilTypeDefinition fixtureType)
        {
            _currentFixtureType = fixtureType;
        }

        /// <summary>
        /// Flattens string-array arguments and converts any other argument with ToString. Arguments
        /// ("A", ["B","C"]) add A, B and C. Returns true whenever there is at least one argument,
        /// even an empty array.
        /// </summary>
        protected bool TryGetAttributeConstructorValues(CilCustomAttribute attribute, List<string> values)
        {
            var foundValue = false;
            foreach (var argument in attribute.GetValue().ConstructorArguments)
            {
                foundValue = true;
                var value = argument.Value;
                if (value is string[])
                    values.AddRange((string[])value);
                else
                    values.Add(value.ToString());
            }
            return foundValue;
        }
    }
}
