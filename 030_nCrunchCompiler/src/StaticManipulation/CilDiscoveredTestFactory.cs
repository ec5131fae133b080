/*
 * Turns the tests a framework reported for one assembly into discovered test entries that carry
 * scheduling data read from custom attributes. CreateDiscoveredTests builds a fresh set of
 * attribute handlers on each call, gives them the assembly-level attributes once, then groups the
 * tests by framework and passes each group to createTestsForFramework. That method walks the tests
 * in name order. It resets the handlers when the fixture type changes and again for each test,
 * feeds them the type attributes and then the method or field attributes, and expands each test by
 * capability and dimension. createDiscoveredTest records the handler state in each entry and adds
 * a fixture entry whenever the fixture name changes, all in one shared dictionary.
 */
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.ReflectionWrapper;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.StaticManipulation.CrunchAttributes;
using nCrunch.TestExecution;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.TestExecution.Reflection;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Compiler.StaticManipulation
{
    /// <summary>
    /// Every field below is reset or rebuilt at the start of CreateDiscoveredTests, so results
    /// never carry over between calls, and calls on one instance must not overlap.
    /// </summary>
    public class CilDiscoveredTestFactory : IDiscoveredTestFactory
    {
        /// <summary>
        /// Typed references to handlers that also sit in _crunchAttributes, so their state can be
        /// read directly when entries are built; they stay null until the first
        /// CreateDiscoveredTests call.
        /// </summary>
        private AtomicCrunchAttribute _atomicAttribute;
        private CategoryCrunchAttribute _categoryAttribute;
        private DistributeByCapabilitiesCrunchAttribute _distributeByCapabilities;
        private DuplicateByDimensionsCrunchAttribute _duplicateByDimensions;
        private ExclusivelyUsesCrunchAttribute _exclusivelyUsesAttribute;
        private InclusivelyUsesCrunchAttribute _inclusivelyUsesAttribute;
        private UsesThreadsCrunchAttribute _usesThreadsAttribute;
        private IsolatedCrunchAttribute _isolatedAttribute;
        private RequiredCapabilityCrunchAttribute _requiredCapabilityCrunchAttribute;
        private SerialCrunchAttribute _serialAttribute;

        /// <summary>
        /// Output keyed by test name: a later entry with the same name replaces the earlier one,
        /// and fixture entries share this map with test entries.
        /// </summary>
        private Dictionary<TestName, DiscoveredTest> _discoveredTests;
        private TestName.Factory _testNameFactory;
        /// <summary>
        /// Fixture entry made most recently; createDiscoveredTest compares its name to decide
        /// whether a new fixture entry is needed, and it persists across framework groups within
        /// one call.
        /// </summary>
        private DiscoveredTest _fixtureTest;

        /// <summary>
        /// Every handler used for extraction and resets, in list order: the ten fixed handlers
        /// first, then one setting override handler per setting name.
        /// </summary>
        private List<CrunchAttribute> _crunchAttributes;
        private List<SettingOverrideCrunchAttribute> _settingOverrideAttributes;

        /// <summary>
        /// Resource name appended to the exclusive resources of serial tests and to the inclusive
        /// resources of all other tests.
        /// </summary>
        private static readonly string[] _testRunner = new[] {"Test Runner"};

        /// <summary>
        /// Must run before createTestsForFramework, which relies on the name factory, dictionary
        /// and handler list set here. The returned sequence is the dictionary's value collection,
        /// holding test and fixture entries together.
        /// </summary>
        public IEnumerable<DiscoveredTest> CreateDiscoveredTests(ReflectedAssembly assembly, IEnumerable<FrameworkTest> tests, ComponentUniqueName testComponentUniqueName)
        {
            _testNameFactory = new TestName.Factory(testComponentUniqueName);
            _discoveredTests = new Dictionary<TestName, DiscoveredTest>();
            _fixtureTest = null;
            // The cast throws InvalidCastException if the assembly is not a WrappedCilAssembly.
            var cilAssembly = ((WrappedCilAssembly)assembly).UnderlyingAssembly;

            // Each assignment in the initializer stores the handler in its typed field and also
            // places it in the list, so both refer to the same instance.
            _crunchAttributes = new List<CrunchAttribute>(new CrunchAttribute[]
            {
                _atomicAttribute = new AtomicCrunchAttribute(),
                _categoryAttribute = new CategoryCrunchAttribute(),
                _distributeByCapabilities = new DistributeByCapabilitiesCrunchAttribute(),
                _duplicateByDimensions = new DuplicateByDimensionsCrunchAttribute(),
                _exclusivelyUsesAttribute = new ExclusivelyUsesCrunchAttribute(),
                _inclusivelyUsesAttribute = new InclusivelyUsesCrunchAttribute(),
                _isolatedAttribute = new IsolatedCrunchAttribute(),
                _requiredCapabilityCrunchAttribute = new RequiredCapabilityCrunchAttribute(),
                _serialAttribute = new SerialCrunchAttribute(),
                _usesThreadsAttribute = new UsesThreadsCrunchAttribute(),
            });

            _settingOverrideAttributes = new List<SettingOverrideCrunchAttribute>();
            // One handler per setting name; it is added to both lists so it takes part in
            // extraction and resets and can later be read as an override.
            foreach (var key in TestSettingNames.Names)
            {
                var attribute = new SettingOverrideCrunchAttribute(key);
                _settingOverrideAttributes.Add(attribute);
                _crunchAttributes.Add(attribute);
            }

            // Assembly-level attributes are given to every handler once per call, before any
            // fixture or test reset; each attribute's type id is computed once and shared by all
            // handlers.
            foreach (var customAttribute in cilAssembly.AssemblyCustomAttributes)
            {
                ulong attributeTypeId = customAttribute.GetAttributeTypeId();

                for (int i = 0; i < _crunchAttributes.Count; i++)
                {
                    _crunchAttributes[i].ExtractAssemblyLevelAttributeData(cilAssembly, customAttribute, attributeTypeId);
                }
            }

            IEnumerable<FrameworkTest> frameworkTests = tests;
            // Grouping by framework name means each group is name-ordered on its own, so fixture
            // change detection happens within a framework.
            IEnumerable<IGrouping<string, FrameworkTest>> testsByFramework = frameworkTests.GroupBy(x => x.TestFrameworkName);
            foreach (IGrouping<string, FrameworkTest> testsInFramework in testsByFramework)
            {
                createTestsForFramework(testsInFramework);
            }

            return _discoveredTests.Values;
        }

        /// <summary>
        /// Expects CreateDiscoveredTests to have set up the handler list, name factory and
        /// dictionary; called on a fresh instance it would meet null fields.
        /// </summary>
        public void createTestsForFramework(IEnumerable<FrameworkTest> tests)
        {
            // Starts unset so the first test always triggers a fixture reset.
            CilTypeDefinition? currentFixtureType = null;

            // The test list is being ordered here due to the use of stateful attributes (such as Category) which must be reset per fixture
            foreach (FrameworkTest frameworkTest in tests.OrderBy(t => t.TestName))
            {
                var applicableMember = (DiscoveredCilTestMember)frameworkTest.ApplicableMember;
                var fixtureType = applicableMember.FixtureType;

                // Handlers are reset for a fixture only when the fixture type differs from the
                // previous test's, so consecutive tests of one fixture share the fixture-level
                // state.
                if (!currentFixtureType.HasValue || !(fixtureType.Equals(currentFixtureType.Value)))
                {
                    for (int i = 0; i < _crunchAttributes.Count; i++)
                    {
                        _crunchAttributes[i].ResetForFixture(fixtureType);
                    }

                    currentFixtureType = fixtureType;
                }

                // Type-level attributes are read again for every test, after any fixture reset and
                // before the per-test reset.
                extractTypeLevelAttributeData(fixtureType);

                // The per-test reset runs before member attributes are read, so member-level state
                // reflects only this test.
                for (int i = 0; i < _crunchAttributes.Count; i++)
                {
                    _crunchAttributes[i].ResetForTest(frameworkTest);
                }

                // A member without a method is treated as a field; Field.Value throws if neither
                // is set.
                if (applicableMember.Method.HasValue)
                {
                    extractMethodLevelAttributeData(applicableMember.Method.Value);

                }
                else
                {
                    extractFieldLevelAttributeData(applicableMember.Field.Value);
                }

                // Each capability from the distributing handler produces its own entry, while
                // capabilities from the required-capability handler are shared by every entry of
                // this test.
                List<string> requiredCapabilities = _distributeByCapabilities.GetCapabilities();
                // Every branch below passes this whole dimension list to each entry; only the
                // entry's name carries a single dimension.
                List<string> splitByDimensions = _duplicateByDimensions.Dimensions;

                // With both capabilities and dimensions, one test is made per pair. For example, 2
                // capabilities and 3 dimensions give 6 tests. Each pair requires the shared
                // capabilities plus its own capability only.
                if (requiredCapabilities.Count > 0 && splitByDimensions.Count > 0)
                {
                    foreach (string requiredCapability in requiredCapabilities)
                    {
                        List<string> capabilities = new List<string>(_requiredCapabilityCrunchAttribute.GetCapabilities());
                        capabilities.Add(requiredCapability);

                        foreach (string dimension in splitByDimensions)
                        {
                            TestName testName = _testNameFactory.CreateTestName(frameworkTest.TestName.FixtureNameWithParameters, frameworkTest.TestName.TestNameWithParameters, requiredCapability, dimension);
                            createDiscoveredTest(frameworkTest, testName, capabilities, applicableMember.MethodContainingEntryPoint, _duplicateByDimensions.Dimensions);
                        }
                    }
                }
                else if (requiredCapabilities.Count > 0)
                {
                    // For example, capabilities A and B with no dimensions give two entries, named
                    // with A and with B, each requiring the shared capabilities plus its own one.
                    foreach (string requiredCapability in requiredCapabilities)
                    {
                        TestName testName = _testNameFactory.CreateTestName(frameworkTest.TestName.FixtureNameWithParameters, frameworkTest.TestName.TestNameWithParameters, requiredCapability, null);
                        List<string> allCapabilities = new List<string>(_requiredCapabilityCrunchAttribute.GetCapabilities());
                        allCapabilities.Add(requiredCapability);
                        createDiscoveredTest(frameworkTest, testName, allCapabilities, applicableMember.MethodContainingEntryPoint, _duplicateByDimensions.Dimensions);
                    }
                }
                else if (splitByDimensions.Count > 0)
                {
                    // Entries split only by dimension take the shared capability list unchanged.
                    foreach (string dimension in splitByDimensions)
                    {
                        TestName testName = _testNameFactory.CreateTestName(frameworkTest.TestName.FixtureNameWithParameters, frameworkTest.TestName.TestNameWithParameters, null, dimension);
                        createDiscoveredTest(frameworkTest, testName, _requiredCapabilityCrunchAttribute.GetCapabilities(), applicableMember.MethodContainingEntryPoint, _duplicateByDimensions.Dimensions);
                    }
                }
                else
                {
                    // With neither kind of split, a single entry keeps the framework's own test
                    // name.
                    createDiscoveredTest(frameworkTest, frameworkTest.TestName, _requiredCapabilityCrunchAttribute.GetCapabilities(), applicableMember.MethodContainingEntryPoint, _duplicateByDimensions.Dimensions);
                }
            }
        }

        /// <summary>
        /// Walks each attribute on the fixture type, inherited ones included, up its chain of base
        /// attribute types, calling every handler with the attribute and each type id in turn so a
        /// handler can recognise an attribute by any type in that chain.
        /// </summary>
        private void extractTypeLevelAttributeData(CilTypeDefinition fixtureType)
        {
            foreach (var structure in fixtureType.CustomAttributesWithInheritance)
            {
                // An attribute whose type does not resolve is skipped; the inner loop ends when no
                // further base type resolves.
                CilTypeDefinition? customAttribute = structure.ResolveAttributeType();

                // ReSharper disable once PossibleInvalidOperationException
                while (customAttribute != null)
                {
                    var attributeTypeId = customAttribute.Value.GetId();

                    for (int i = 0; i < _crunchAttributes.Count; i++)
                    {
                        _crunchAttributes[i].ExtractTypeLevelAttributeData(structure, attributeTypeId);
                    }

                    customAttribute = customAttribute.Value.ResolveBaseType();
                }
            }
        }

        /// <summary>
        /// Same chain walk as for types, but it reads only the field's own attributes and uses the
        /// member-level handler call.
        /// </summary>
        void extractFieldLevelAttributeData(CilFieldDefinition field)
        {
            foreach (var structure in field.CustomAttributes)
            {
                CilTypeDefinition? customAttribute = structure.ResolveAttributeType();

                // ReSharper disable once PossibleInvalidOperationException
                while (customAttribute != null)
                {
                    var attributeTypeId = customAttribute.Value.GetId();

                    for (int i = 0; i < _crunchAttributes.Count; i++)
                    {
                        _crunchAttributes[i].ExtractMemberLevelAttributeData(structure, attributeTypeId);
                    }

                    customAttribute = customAttribute.Value.ResolveBaseType();
                }
            }
        }

        /// <summary>
        /// Same walk as for fields, but inherited method attributes are included.
        /// </summary>
        void extractMethodLevelAttributeData(CilMethodDefinition method)
        {
            foreach (var structure in method.CustomAttributesWithInheritance)
            {
                CilTypeDefinition? customAttribute = structure.ResolveAttributeType();

                // ReSharper disable once PossibleInvalidOperationException
                while (customAttribute != null)
                {
                    var attributeTypeId = customAttribute.Value.GetId();

                    for (int i = 0; i < _crunchAttributes.Count; i++)
                    {
                        _crunchAttributes[i].ExtractMemberLevelAttributeData(structure, attributeTypeId);
                    }

                    customAttribute = customAttribute.Value.ResolveBaseType();
                }
            }
        }

        /// <summary>
        /// Copies the current attribute state into a new child test entry. The arrays are copied,
        /// but the lists passed in may be shared between calls.
        /// </summary>
        void createDiscoveredTest(FrameworkTest test, TestName testName, List<string> requiredCapabilities,
                                  TransientClassMethodIdentifier methodContainingEntryPoint, List<string> splitByDimensions)
        {
            // A setting whose fixture or member value is null gets no override at that level; one
            // setting can carry both a fixture and a test override.
            var settingOverrides = new TestSettingOverrides();
            foreach (var attribute in _settingOverrideAttributes)
            {
                if (attribute.FixtureValue != null)
                {
                    settingOverrides.SetFixtureLevelOverride(attribute.SettingName, attribute.FixtureValue);
                }
                if (attribute.MemberValue != null)
                {
                    settingOverrides.SetTestLevelOverride(attribute.SettingName, attribute.MemberValue);
                }
            }

            // Serial tests take the runner resource exclusively and all other tests take it
            // inclusively.
            var testDiscoveryData = TestDiscoveryData.CreateForChildTest(test,
                                                                         _serialAttribute.IsSerial ? _exclusivelyUsesAttribute.ResourceValues.Concat(_testRunner).ToArray() : _exclusivelyUsesAttribute.ResourceValues.ToArray(),
                                                                         _serialAttribute.IsSerial ? _inclusivelyUsesAttribute.ResourceValues.ToArray() : _inclusivelyUsesAttribute.ResourceValues.Concat(_testRunner).ToArray(),
                                                                         requiredCapabilities.ToArray(),
                                                                         splitByDimensions.ToArray(),
                                                                         _categoryAttribute.Categories.ToArray(),
                                                                         _isolatedAttribute.IsolationTag,
                                                                         _atomicAttribute.IsAtomic,
                                                                         _usesThreadsAttribute.Threads,
                                                                         settingOverrides);

            // Replaces any existing entry with the same name.
            _discoveredTests[testName] = new DiscoveredTest(testName, testDiscoveryData, methodContainingEntryPoint);

            TestName fixtureName = testName.TestFixtureName;
            // A fixture entry is built from the first child of each run of tests with the same
            // fixture name, and later children do not update it. If a fixture name recurs after a
            // different one, its entry is rebuilt and replaces the earlier one.
            if (_fixtureTest == null || _fixtureTest.TestName != fixtureName)
            {
                _fixtureTest = new DiscoveredTest(fixtureName, TestDiscoveryData.CreateForFixtureTest(testDiscoveryData), methodContainingEntryPoint);
                _discoveredTests[_fixtureTest.TestName] = _fixtureTest;
            }
        }
    }
}
