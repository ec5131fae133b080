/*
 * Builds the list of discovered tests for one assembly from framework-reported tests, reading
 * crunch attributes out of CIL metadata at assembly, fixture-type and member level.
 * CreateDiscoveredTests resets the shared state, creates fresh attribute handlers and feeds them
 * the assembly attributes once. It then groups the tests by fixture name and passes each group to
 * createTestsForFramework. For every test, that method resets the handlers, feeds them type and
 * member attributes, and expands the test into one entry per capability and/or dimension. addTest
 * snapshots the handlers' state into discovery data and also adds a fixture-level entry, with all
 * entries collected in one dictionary that each call replaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.ReflectionWrapper;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.NewStaticManipulation.CrunchAttributes;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using AtomicCrunchAttribute = nCrunch.Compiler.NewStaticManipulation.CrunchAttributes.AtomicCrunchAttribute;

namespace nCrunch.Compiler.NewStaticManipulation
{
    public class CilDiscoveredTestFactory : IDiscoveredTestFactory
    {
        /// <summary>
        /// Each handler is kept in its own field so specific results can be read later, while
        /// crunchAttributes holds the same instances so every attribute can be sent to all of them
        /// in a loop.
        /// </summary>
        private AtomicCrunchAttribute atomicAttribute;
        private CategoryCrunchAttribute categoryAttribute;
        private DistributeByCapabilitiesCrunchAttribute distributeByCapabilitiesCrunchAttribute;
        private DuplicateByDimensionsCrunchAttribute duplicateByDimensionsAttribute;
        private ExclusivelyUsesCrunchAttribute exclusivelyUsesAttribute;
        private InclusivelyUsesCrunchAttribute inclusivelyUsesAttribute;
        private IsolatedCrunchAttribute isolatedTestAttribute;
        private RequiredCapabilityCrunchAttribute requiredCapabilityAttribute;
        private SerialCrunchAttribute serialAttribute;

        /// <summary>
        /// Keyed by test name, so a later addTest for the same name replaces the earlier entry
        /// rather than duplicating it.
        /// </summary>
        private Dictionary<TestName, DiscoveredTest> discoveredTests;
        private TestName.Factory testNameFactory;
        /// <summary>
        /// The fixture entry added most recently; addTest compares against it to avoid rebuilding
        /// the fixture entry for consecutive tests that share a fixture name.
        /// </summary>
        private DiscoveredTest lastFixtureTest;
        private CrunchAttribute[] crunchAttributes;

        /// <summary>
        /// Pseudo-resource added to a test's exclusive resources when it is serial, or to its
        /// inclusive resources otherwise.
        /// </summary>
        private readonly static string[] fixtureResourceList = new[] { "#FIXTURE"};

        public IEnumerable<DiscoveredTest> CreateDiscoveredTests(ReflectedAssembly assembly, IEnumerable<FrameworkTest> tests, ComponentUniqueName testComponentUniqueName)
        {
            // All per-call state is replaced here, so results from a previous assembly do not
            // carry over.
            testNameFactory = new TestName.Factory(testComponentUniqueName);
            discoveredTests = new Dictionary<TestName, DiscoveredTest>();
            lastFixtureTest = null;

            // The cast assumes the assembly came from the CIL reflection wrapper; any other
            // ReflectedAssembly throws InvalidCastException.
            var underlyingAssembly = ((WrappedCilAssembly)assembly).UnderlyingAssembly;

	        // New handler instances on every call, so assembly-level data from an earlier assembly
	        // is not kept.
	        atomicAttribute = new CrunchAttributes.AtomicCrunchAttribute();
            crunchAttributes =
                new CrunchAttribute[]
                {
                    atomicAttribute,
                    categoryAttribute = new CategoryCrunchAttribute(),
                    distributeByCapabilitiesCrunchAttribute = new DistributeByCapabilitiesCrunchAttribute(),
                    duplicateByDimensionsAttribute = new DuplicateByDimensionsCrunchAttribute(),
                    exclusivelyUsesAttribute = new ExclusivelyUsesCrunchAttribute(),
                    inclusivelyUsesAttribute = new InclusivelyUsesCrunchAttribute(),
                    isolatedTestAttribute = new IsolatedCrunchAttribute(),
                    requiredCapabilityAttribute = new RequiredCapabilityCrunchAttribute(),
                    serialAttribute = new SerialCrunchAttribute()
                };

            foreach (var attribute in underlyingAssembly.AssemblyCustomAttributes)
            {
                var id = attribute.GetAttributeTypeId();

                // Every handler sees every assembly attribute and uses the type id to decide
                // whether the attribute concerns it.
                for (var i = 0; i < crunchAttributes.Length; i++)
                {
                    crunchAttributes[i].ExtractAssemblyLevelAttributeData(
                        underlyingAssembly, attribute, id);
                }
            }

            // Each fixture-name group is handled separately, so createTestsForFramework starts
            // each group with no fixture type remembered.
            foreach (var grouping in from t in tests group t by t.TestName.FixtureName into g select g)
            {
                createTestsForFramework(grouping);
            }

            // The returned collection holds both the per-test entries and the fixture entries
            // created by addTest.
            return discoveredTests.Values;
        }

        public void createTestsForFramework(IEnumerable<FrameworkTest> tests)
        {
            CilTypeDefinition? lastFixtureTypeProcessed = null;

            foreach (var test in tests.OrderBy(t => t.TestName))
            {
                var member = (DiscoveredCilTestMember)test.ApplicableMember;
                var fixtureTypeForTest = member.FixtureType;

                // ResetForFixture runs only when a test's fixture type differs from the previous
                // test's type in this sorted sequence, so sorting order decides how often fixture
                // state is cleared.
                if (!lastFixtureTypeProcessed.HasValue  || !fixtureTypeForTest.Equals(lastFixtureTypeProcessed.Value))
                {
                    for (var i = 0; i < crunchAttributes.Length; i++)
                    {
                        crunchAttributes[i].ResetForFixture(fixtureTypeForTest);
                    }
                    lastFixtureTypeProcessed = fixtureTypeForTest;
                }

                // Type attributes are extracted again for every test, before the per-test reset
                // and before member attributes are applied.
                processTypeAttributes(fixtureTypeForTest);

                for (var i = 0; i < crunchAttributes.Length; i++)
                {
                    crunchAttributes[i].ResetForTest(test);
                }

                var containingEntryPoints = member.Method;

                // A null Method means the test member is a field, and the field is then assumed to
                // be present.
                if (containingEntryPoints != null)
                    processMemberAttributes(containingEntryPoints.Value);
                else
                    processMemberAttributes(member.Field.Value);

                var capabilities = distributeByCapabilitiesCrunchAttribute.GetCapabilities();
                var dimensions = duplicateByDimensionsAttribute.Dimensions;

                // Example: capabilities {A,B} and dimensions {X,Y} give four entries named (A,X),
                // (A,Y), (B,X), (B,Y). Capabilities alone give one entry per capability and
                // dimensions alone one per dimension. With neither, a single entry keeps the
                // original test name.
                if (capabilities.Count > 0 && dimensions.Count > 0)
                {
                    foreach (var capability in capabilities)
                    {
                        // A copy of the list returned by the required-capability attribute is made
                        // for each capability, so each entry requires only its own capability in
                        // addition to the test's required capabilities.
                        var capabilitiesWithTestCapability = new List<string>(requiredCapabilityAttribute.GetCapabilities());
                        capabilitiesWithTestCapability.Add(capability);

                        foreach (var dimension in dimensions)
                        {
                            var testName = testNameFactory.CreateTestName(test.TestName.FixtureNameWithParameters, test.TestName.TestNameWithParameters, capability, dimension);

                            // Each expanded entry receives the full dimension list, not only the
                            // dimension in its name.
                            addTest(test, testName, capabilitiesWithTestCapability, member.MethodContainingEntryPoint, duplicateByDimensionsAttribute.Dimensions);
                        }
                    }
                }
                else if (capabilities.Count > 0)
                {
                    foreach (var capability in capabilities)
                    {
                        var testName = testNameFactory.CreateTestName(test.TestName.FixtureNameWithParameters, test.TestName.TestNameWithParameters, capability, null);

                        // A fresh copy is made on each iteration of this loop, so successive
                        // capabilities do not accumulate in it.
                        var capabilitiesWithTestCapability = new List<string>(requiredCapabilityAttribute.GetCapabilities());
                        capabilitiesWithTestCapability.Add(capability);

                        addTest(test, testName, capabilitiesWithTestCapability, member.MethodContainingEntryPoint, duplicateByDimensionsAttribute.Dimensions);
                    }
                }
                else if (dimensions.Count > 0)
                {
                    foreach (var dimension in dimensions)
                    {
                        var testName = testNameFactory.CreateTestName(test.TestName.FixtureNameWithParameters, test.TestName.TestNameWithParameters, null, dimension);

                        // Here the required-capability list is passed as returned, without a copy,
                        // since nothing is added to it.
                        addTest(test, testName, requiredCapabilityAttribute.GetCapabilities(), member.MethodContainingEntryPoint, duplicateByDimensionsAttribute.Dimensions);
                    }
                }
                else
                {
                    // With no expansion the framework's own TestName is used, so the entry is
                    // keyed exactly as the framework reported it.
                    addTest(test, test.TestName,
                        requiredCapabilityAttribute.GetCapabilities(),
                        member.MethodContainingEntryPoint, duplicateByDimensionsAttribute.Dimensions);
                }
            }
        }

        private void processTypeAttributes(CilTypeDefinition fixtureType)
        {
            // Includes attributes inherited from base types, so crunch attributes on a base
            // fixture also apply to derived fixtures.
            foreach (var attribute in fixtureType.CustomAttributesWithInheritance)
            {
                CilTypeDefinition? current = attribute.ResolveAttributeType();

                // Walks from the attribute's type up through its base types, so an attribute
                // derived from a crunch attribute type is matched by its base's id. The first
                // resolved type is assumed to be non-null.
                do
                {
                    var id = current.Value.GetId();

                    for (var i = 0; i < crunchAttributes.Length; i++)
                    {
                        var crunchAttribute = crunchAttributes[i];
                        crunchAttribute.ExtractTypeLevelAttributeData(attribute, id);
                    }

                    current = current.Value.ResolveBaseType();
                }
                while (current != null);
            }
        }

        private void processMemberAttributes(CilFieldDefinition member)
        {
            // Fields use CustomAttributes, without inheritance, unlike the method overload below.
            foreach (var attribute in member.CustomAttributes)
            {
                CilTypeDefinition? current = attribute.ResolveAttributeType();

                do
                {
                    var id = current.Value.GetId();

                    for (var i = 0; i < crunchAttributes.Length; i++)
                    {
                        crunchAttributes[i].ExtractMemberLevelAttributeData(attribute, id);
                    }

                    current = current.Value.ResolveBaseType();
                }
                while (current != null);
            }
        }

        private void processMemberAttributes(CilMethodDefinition member)
        {
            // Method attributes include inherited ones, so an override picks up crunch attributes
            // declared on the method it overrides.
            foreach (var attribute in member.CustomAttributesWithInheritance)
            {
                CilTypeDefinition? current = attribute.ResolveAttributeType();

                do
                {
                    var id = current.Value.GetId();

                    for (var i = 0; i < crunchAttributes.Length; i++)
                    {
                        crunchAttributes[i].ExtractMemberLevelAttributeData(attribute, id);
                    }

                    current = current.Value.ResolveBaseType();
                }
                while (current != null);
            }
        }

        private void addTest(FrameworkTest test, TestName testName, List<string> capabilities, TransientClassMethodIdentifier methodContainingEntryPoint, List<string> dimensions)
        {
            // The arrays are copies of the handlers' current state, so later resets for the next
            // test do not change data already stored. A serial test adds the fixture
            // pseudo-resource as exclusive, and any other test adds it as inclusive.
            var discoveryData = TestDiscoveryData.CreateForChildTest(
                test,
                serialAttribute.IsSerial
                    ? exclusivelyUsesAttribute.ResourceValues.Concat(fixtureResourceList).ToArray()
                    : exclusivelyUsesAttribute.ResourceValues.ToArray(),
                serialAttribute.IsSerial
                    ? inclusivelyUsesAttribute.ResourceValues.ToArray()
                    : inclusivelyUsesAttribute.ResourceValues.Concat(fixtureResourceList).ToArray(),
                capabilities.ToArray(),
                dimensions.ToArray(),
                categoryAttribute.Categories.ToArray(),
                isolatedTestAttribute.IsolationTag,
                atomicAttribute.IsAtomic);

            discoveredTests[testName] = new DiscoveredTest(testName, discoveryData, methodContainingEntryPoint);

            // The fixture entry's name is derived from the child's possibly expanded name.
            var fixtureTestName = testName.TestFixtureName;

            // A fixture entry is built only when the fixture name differs from the last one, using
            // this child's discovery data. If children of one fixture are not consecutive, the
            // entry is rebuilt and replaces the earlier one in the dictionary.
            if ((lastFixtureTest == null) || (lastFixtureTest.TestName != fixtureTestName))
            {
                lastFixtureTest = new DiscoveredTest(fixtureTestName, TestDiscoveryData.CreateForFixtureTest(discoveryData), methodContainingEntryPoint);
                discoveredTests[lastFixtureTest.TestName] = lastFixtureTest;
            }
        }
    }
}
