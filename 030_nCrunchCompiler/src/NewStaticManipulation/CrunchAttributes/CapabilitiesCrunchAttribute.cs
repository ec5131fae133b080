/*
 * Collects capability strings from one attribute type's constructor arguments at assembly, type
 * and member level, and merges them per test. The required call order is ResetForFixture,
 * type-level extraction, ResetForTest, member-level extraction, then GetCapabilities. ResetForTest
 * rebuilds the per-test list from the assembly and type lists, so member values extracted before
 * it would be lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Types;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.NewStaticManipulation.CrunchAttributes
{
    public abstract class CapabilitiesCrunchAttribute : CrunchAttribute
    {
        /// <summary>
        /// Filled from assembly-level attributes and never cleared, so its entries apply to every
        /// fixture and test.
        /// </summary>
        private List<string> _allFromConstructor;
        private List<string> _fromTypeLevel;
        /// <summary>
        /// Per-test list. It starts as assembly entries followed by type entries, and member-level
        /// values are appended after them.
        /// </summary>
        private List<string> _fromMethod;

        public CapabilitiesCrunchAttribute(ulong attributeTypeId) : base(attributeTypeId)
        {
            _fromMethod = new List<string>(4);
            _allFromConstructor = new List<string>(4);
            _fromTypeLevel = new List<string>(4);
        }

        /// <summary>
        /// Replaces rather than appends, so values left over from the previous test are dropped.
        /// </summary>
        public override void ResetForTest(FrameworkTest test)
        {
            base.ResetForTest(test);

            _fromMethod.Clear();
            _fromMethod.AddRange(_allFromConstructor);
            _fromMethod.AddRange(_fromTypeLevel);
        }

        public override void ResetForFixture(CilTypeDefinition fixtureType)
        {
            base.ResetForFixture(fixtureType);

            _fromTypeLevel.Clear();
        }

        /// <summary>
        /// Drops blank entries, trims the rest and removes case-insensitive duplicates, keeping the
        /// first. For example, [" GPU", "gpu", ""] becomes ["GPU"].
        /// </summary>
        public List<string> GetCapabilities()
        {
            return _fromMethod.Where(_ => !String.IsNullOrWhiteSpace(_))
                              .Select(_ => _.Trim())
                              .Distinct(StringComparer.CurrentCultureIgnoreCase)
                              .ToList();
        }

        public override void ExtractAssemblyLevelAttributeData(CilAssembly assembly, CilCustomAttribute attribute, ulong attributeTypeId)
        {   
            if (attributeTypeId == _attributeTypeId)
                TryGetAttributeConstructorValues(attribute, _allFromConstructor);
        }

        public override void ExtractMemberLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId == _attributeTypeId)
                TryGetAttributeConstructorValues(attribute, _fromMethod);
        }

        public override void ExtractTypeLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId == _attributeTypeId)
                TryGetAttributeConstructorValues(attribute, _fromTypeLevel);
        }
    }

    /// <summary>
    /// Applies the capabilities logic to the DistributeByCapabilitiesAttribute type id.
    /// </summary>
    public class DistributeByCapabilitiesCrunchAttribute : CapabilitiesCrunchAttribute
    {
        public static readonly ulong _distributeByCapabilitiesAttribute = CilTypeIdGenerator.GenerateTypeId("nCrunch.Plugins", "DistributeByCapabilitiesAttribute");

        public DistributeByCapabilitiesCrunchAttribute() : base(_distributeByCapabilitiesAttribute)
        {
        }
    }
}
