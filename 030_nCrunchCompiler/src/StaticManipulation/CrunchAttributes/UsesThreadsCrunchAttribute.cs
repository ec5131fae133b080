/*
 * Works out how many threads a test uses from NCrunch.Framework's UsesThreadsAttribute, preferring
 * member, then fixture, then assembly values, with 1 when none is set. The first matching
 * attribute wins at member and fixture level, while a later assembly attribute overwrites an
 * earlier one. Fixture values are cleared per fixture and member values per test.
 */
using System;
using nCrunch.Common;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Types;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
    public class UsesThreadsCrunchAttribute : CrunchAttribute
    {
        public static readonly ulong _usesThreadsAttributeId = CilTypeIdGenerator.GenerateTypeId("NCrunch.Framework", "UsesThreadsAttribute");

        private uint? _assemblyThreads;
        private uint? _fixtureThreads;
        private uint? _memberThreads;

        public UsesThreadsCrunchAttribute() : base(_usesThreadsAttributeId)
        {
        }

        public override void ResetForFixture(CilTypeDefinition fixtureType)
        {
            base.ResetForFixture(fixtureType);
            _currentFixtureType = fixtureType;
            _fixtureThreads = null;
        }

        /// <summary>
        /// Clears only the member value; the base reset is not called, so _test is not updated
        /// here.
        /// </summary>
        public override void ResetForTest(FrameworkTest test)
        {
            _memberThreads = null;
        }

        /// <summary>
        /// With no member value, fixture 4 and assembly 2, Threads is 4; with nothing set it is 1.
        /// </summary>
        public uint Threads => _memberThreads ?? _fixtureThreads ?? _assemblyThreads ?? 1;

        /// <summary>
        /// Reads only the first constructor argument as an int. A negative count becomes 1, and 0
        /// is returned as 0. An attribute with no arguments throws.
        /// </summary>
        private uint getThreadsFromAttribute(CilCustomAttribute attribute)
        {
            foreach (CilAttributeArgument argument in attribute.GetValue().ConstructorArguments)
            {
                int threadCount = (int) argument.Value;
                if (threadCount < 0)
                    return 1;

                return (uint) threadCount;
            }
            throw new Exception("Missing thread count value from attribute constructor");
        }

        public override void ExtractAssemblyLevelAttributeData(CilAssembly assembly, CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId != _attributeTypeId)
                return;
            _assemblyThreads = getThreadsFromAttribute(attribute);
        }

        public override void ExtractMemberLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            // Skips once a member value is set, so the first matching attribute on the member
            // wins.
            if (attributeTypeId != _attributeTypeId || _memberThreads != null)
                return;

            _memberThreads = getThreadsFromAttribute(attribute);
        }

        public override void ExtractTypeLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            // Keeps the first fixture-level value until the next ResetForFixture.
            if (attributeTypeId != _attributeTypeId || _fixtureThreads != null)
                return;

            _fixtureThreads = getThreadsFromAttribute(attribute);
        }
    }
}
