/*
 * Records a test member found by inspecting CIL: a test method or a field, the fixture type it was
 * found on, and the identifier of the method that holds its entry point. It only carries these
 * values. The IDiscoveredTestMember operations that would produce distributed capabilities,
 * duplicated dimensions or a DiscoveredTest are not supported here.
 */
using System;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.StaticManipulation
{
    public class DiscoveredCilTestMember : IDiscoveredTestMember
    {
        private readonly CilMethodDefinition? _method;
        private readonly CilFieldDefinition? _field;
        private readonly CilTypeDefinition _fixtureType;
        private readonly CilTypeDefinition _declaringType;
        private readonly TransientClassMethodIdentifier _methodContainingEntryPoint;

        private static readonly List<string> _noListValues = new List<string>(0);
        private static readonly string[] _noArrayValues = new string[0];

        /// <summary>
        /// Each constructor sets exactly one of method or field, so the other stays null, and
        /// callers check Method or Field to tell the two kinds apart.
        /// </summary>
        public DiscoveredCilTestMember(CilMethodDefinition method, TransientClassMethodIdentifier methodContainingEntryPoint, CilTypeDefinition fixtureType)
        {
            _method = method;
            _fixtureType = fixtureType;
            _methodContainingEntryPoint = methodContainingEntryPoint;
        }

        public DiscoveredCilTestMember(CilFieldDefinition field, TransientClassMethodIdentifier methodContainingEntryPoint, CilTypeDefinition fixtureType)
        {
            _field = field;
            _fixtureType = fixtureType;
            _methodContainingEntryPoint = methodContainingEntryPoint;
        }

        public CilMethodDefinition? Method => _method;
        public CilFieldDefinition? Field => _field;
        public CilTypeDefinition FixtureType => _fixtureType;
        public TransientClassMethodIdentifier MethodContainingEntryPoint => _methodContainingEntryPoint;

        /// <summary>
        /// These throw NotSupportedException on every call, so code holding this type must not
        /// invoke them.
        /// </summary>
        public string[] GetDistributedCapabilities() => throw new NotSupportedException();
        public string[] GetDuplicatedDimensions() => throw new NotSupportedException();

        public DiscoveredTest InjectNCrunchMetadataIntoFrameworkTest(SplitFrameworkTest splitTest) => throw new NotSupportedException();
    }
}
