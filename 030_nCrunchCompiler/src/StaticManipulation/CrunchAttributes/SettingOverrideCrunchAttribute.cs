/*
 * Reads the value of one named setting attribute. The type id is built from the setting name with
 * "Attribute" appended, so "Timeout" looks for NCrunch.Framework.TimeoutAttribute. Only the first
 * constructor value is used. A member value overrides a fixture value, which overrides an assembly
 * value. Member and fixture values are reset per test and per fixture, while the assembly value
 * persists.
 */
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Types;
using nCrunch.TestExecution;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
    public class SettingOverrideCrunchAttribute : CrunchAttribute
    {
        private string _assemblyValue;
        private string _fixtureValue;
        private string _memberValue;

        public SettingOverrideCrunchAttribute(string settingName) : base(CilTypeIdGenerator.GenerateTypeId("NCrunch.Framework", settingName + "Attribute"))
        {
            SettingName = settingName;
        }

        public string SettingName { get; private set; }

        public override void ResetForTest(FrameworkTest test)
        {
            base.ResetForTest(test);
            _memberValue = null;
        }

        /// <summary>
        /// Falls back member, then fixture, then assembly; null when none was set.
        /// </summary>
        public string MemberValue => _memberValue ?? _fixtureValue ?? _assemblyValue;
        public string FixtureValue=> _fixtureValue ?? _assemblyValue;

        public override void ResetForFixture(CilTypeDefinition fixtureType)
        {
            _fixtureValue = null;
        }

        /// <summary>
        /// First throws InvalidOperationException when the attribute has no constructor arguments.
        /// </summary>
        private string getFirstConstructorValue(CilCustomAttribute attribute)
        {
            var values = new List<string>();
            TryGetAttributeConstructorValues(attribute,values);
            return values.First();
        }

        public override void ExtractAssemblyLevelAttributeData(CilAssembly assembly, CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId == _attributeTypeId)
            {
                // No guard at assembly level, so a later matching attribute replaces an earlier
                // one, unlike the type and member levels, which keep the first.
                _assemblyValue = getFirstConstructorValue(attribute);
            }
        }

        public override void ExtractMemberLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            // Keeps the first member-level value for this test.
            if (_memberValue != null)
                return;

            if (attributeTypeId == _attributeTypeId)
            {
                _memberValue = getFirstConstructorValue(attribute);
            }
        }

        public override void ExtractTypeLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            // Keeps the first fixture-level value until the next ResetForFixture.
            if (_fixtureValue != null)
                return;

            if (attributeTypeId == _attributeTypeId)
            {
                _fixtureValue = getFirstConstructorValue(attribute);
            }
        }

    }
}
