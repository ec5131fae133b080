/*
 * Collects resource names for the attribute type its subclass supplies, at assembly, fixture and
 * member level. When an attribute has no constructor arguments, the resolved attribute type's full
 * name is used as the resource instead. ResetForTest seeds ResourceValues with assembly values and
 * then fixture values, and member values are appended after them. Assembly values persist for
 * every later fixture and test, while fixture values are cleared on each fixture reset.
 */
using System.Collections.Generic;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Types;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
    public class ResourceUsageCrunchAttribute : CrunchAttribute
    {
        private List<string> _assemblyLevelResourceValues;
        private List<string> _fixtureLevelResourceValues;

        public ResourceUsageCrunchAttribute(ulong attributeId)
            : base(attributeId)
        {
            ResourceValues = new List<string>(4);
            _assemblyLevelResourceValues = new List<string>(4);
            _fixtureLevelResourceValues = new List<string>(4);
        }

        public List<string> ResourceValues { get; private set; }

        /// <summary>
        /// Rebuilds the per-test list so member values from the previous test are dropped.
        /// </summary>
        public override void ResetForTest(FrameworkTest test)
        {
            base.ResetForTest(test);
            ResourceValues.Clear();
            ResourceValues.AddRange(_assemblyLevelResourceValues);
            ResourceValues.AddRange(_fixtureLevelResourceValues);
        }

        public override void ResetForFixture(CilTypeDefinition fixtureType)
        {
            base.ResetForFixture(fixtureType);
            _fixtureLevelResourceValues.Clear();
        }

        public override void ExtractAssemblyLevelAttributeData(CilAssembly assembly, CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId != _attributeTypeId)
                return;

            // A bare attribute with no arguments still counts: its own type's full name becomes
            // the resource.
            if (!TryGetAttributeConstructorValues(attribute, _assemblyLevelResourceValues))
            {
                var attributeType = attribute.ResolveAttributeType();
                _assemblyLevelResourceValues.Add(attributeType.FullName);
            }
        }

        public override void ExtractMemberLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId != _attributeTypeId) return;

            // Same fallback as the assembly level, appended after the seeded values.
            if (!TryGetAttributeConstructorValues(attribute, ResourceValues))
                ResourceValues.Add(attribute.ResolveAttributeType().FullName);
        }

        public override void ExtractTypeLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId != _attributeTypeId) return;

            if (!TryGetAttributeConstructorValues(attribute, _fixtureLevelResourceValues))
                _fixtureLevelResourceValues.Add(attribute.ResolveAttributeType().FullName);
        }
    }
}
