/*
 * Base for handlers that each match one attribute type by id and pull its data from assembly, type
 * and member level attributes. Subclasses extend the per-fixture and per-test reset hooks. The
 * shared state is the matched type id and the current test and fixture type.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.NewStaticManipulation.CrunchAttributes
{
    public abstract class CrunchAttribute
    {
        protected static readonly ulong SerialAttributeId = CilTypeIdGenerator.GenerateTypeId("nCrunch.Plugins", "SerialAttribute");
        protected ulong _attributeTypeId;
        protected FrameworkTest _test;
        protected CilTypeDefinition _fixtureType;

        public abstract void ExtractAssemblyLevelAttributeData(CilAssembly assembly, CilCustomAttribute attribute, ulong attributeTypeId);
        public abstract void ExtractTypeLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId);
        public abstract void ExtractMemberLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId);

        public CrunchAttribute(ulong attributeTypeId)
        {
            _attributeTypeId = attributeTypeId;
        }

        /// <summary>
        /// True when the module either references the attribute type through a TypeRef or defines
        /// it in its own TypeDef table.
        /// </summary>
        public bool CheckIsUsedByModule(CilModule module)
        {
            return module.TypeRefTable.GetTypeReferenceById(_attributeTypeId).HasValue || 
                   module.TypeDefTable.ContainsTypeWithId(_attributeTypeId);
        }

        public virtual void ResetForTest(FrameworkTest test)
        {
            _test = test;
        }

        public virtual void ResetForFixture(CilTypeDefinition fixtureType)
        {
            _fixtureType = fixtureType;
        }

        /// <summary>
        /// Appends each constructor argument. A string[] is added element by element, a null adds a
        /// null entry, and anything else is cast to string, so a non-string value throws
        /// InvalidCastException. Returns true whenever at least one argument exists, even if it is
        /// an empty array.
        /// </summary>
        protected bool TryGetAttributeConstructorValues(CilCustomAttribute attribute, List<string> values)
        {
            bool added = false;

            foreach (var argument in attribute.GetValue().ConstructorArguments)
            {
                added = true;

                var value = argument.Value;

                if (value is string[])
                    values.AddRange((string[])value);
                else
                    values.Add((string)value);
            }

            return added;
        }
    }
}
