/*
 * Checks splitting of a framework test at discovery, capability matching, and MSpec name
 * formatting. SplittingMember hands the discovered-test factory fixed capability and dimension
 * lists, and the factory makes one test per pair, each with its own fixture entry.
 */
using System;
using System.Linq;
using nCrunch.Common;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks.MSpec;
using nCrunch.TestExecution.Reflection;
using Xunit;

namespace nCrunch.Tests.TestExecution
{
    public class DiscoveryTests
    {
        private static readonly ComponentUniqueName _component = new ComponentUniqueName("P.csproj");

        /// <summary>
        /// The expected count is the product of the two list lengths, an empty list counting as
        /// one: two capabilities by three dimensions give 6.
        /// </summary>
        [Theory]
        [InlineData("", "", 1)]
        [InlineData("Windows;Linux", "", 2)]
        [InlineData("", "x86;x64", 2)]
        [InlineData("Windows;Linux", "x86;x64;arm", 6)]
        public void FrameworkTestsAreSplitByDistributedCapabilityAndDimension(string capabilities, string dimensions, int expectedTests)
        {
            // With RemoveEmptyEntries an empty string splits to no entries, which the expected
            // names below treat as a single null.
            var caps = capabilities.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            var dims = dimensions.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            var factory = new TestName.Factory(_component);
            var test = new FrameworkTest
            {
                TestName = factory.CreateTestName("Ns.Fixture", "Test"),
                ClassMethod = ClassMethodSignature.CreateForMethod("Ns.Fixture", "Test", new string[0]),
                ApplicableMember = new SplittingMember(caps, dims)
            };

            // The factory's result holds both the split tests and their fixture entries, which the
            // checks below tell apart by IsFixtureTest.
            var discovered = new DefaultDiscoveredTestFactory().CreateDiscoveredTests(null, new[] { test }, _component).ToList();

            // Crosses every capability with every dimension, using null for an empty list;
            // "Windows;Linux" with no dimensions gives two names, each with a null dimension.
            var expectedNames = (caps.Length == 0 ? new string[] { null } : caps)
                .SelectMany(c => (dims.Length == 0 ? new string[] { null } : dims).Select(d => factory.CreateTestName("Ns.Fixture", "Test", c, d)))
                .ToList();
            Assert.Equal(expectedTests, expectedNames.Distinct().Count());
            Assert.Equal(expectedNames.OrderBy(n => n.FullName), discovered.Where(t => !t.TestName.IsFixtureTest).Select(t => t.TestName).OrderBy(n => n.FullName));
            // Each split keeps its own fixture entry, named after its capability and dimension.
            Assert.All(discovered.Where(t => !t.TestName.IsFixtureTest), t => Assert.Contains(discovered, f => f.TestName == t.TestName.TestFixtureName));
        }

        /// <summary>
        /// The rows show matching ignores case and order, fails when the node lacks a required
        /// capability such as GPU, and accepts a null requirement.
        /// </summary>
        [Theory]
        [InlineData("GPU;Windows", "windows", true)]
        [InlineData("GPU;Windows", "Windows;GPU", true)]
        [InlineData("GPU;Windows", "Linux", false)]
        [InlineData("Windows", "GPU;Windows", false)]
        [InlineData("Windows", null, true)]
        public void ANodeIsCapableOfEveryRequiredCapabilityItHasIgnoringCase(string node, string required, bool expected)
        {
            var requirement = required == null ? null : CapabilitySet.FromString(required);

            Assert.Equal(expected, CapabilitySet.FromString(node).IsCapableOf(requirement));
        }

        /// <summary>
        /// Underscores become spaces and dots are escaped with a backslash; the third row shows the
        /// text after "&lt;" up to its "&gt;" dropped.
        /// </summary>
        [Theory]
        [InlineData("should_be_true", "should be true")]
        [InlineData("should_be_1.5", @"should be 1\.5")]
        [InlineData("behaves_like<T=int>.should_work", @"behaves like<\.should work")]
        public void SpecificationNamesAreShownWithSpacesAndEscapedSeparators(string name, string expected)
        {
            Assert.Equal(expected, MSpecNamingHelper.Format(name));
        }

        private class SplittingMember : IDiscoveredTestMember
        {
            private readonly string[] _capabilities;
            private readonly string[] _dimensions;

            public SplittingMember(string[] capabilities, string[] dimensions)
            {
                _capabilities = capabilities;
                _dimensions = dimensions;
            }

            public string[] GetDistributedCapabilities() => _capabilities;

            public string[] GetDuplicatedDimensions() => _dimensions;

            /// <summary>
            /// Builds each split test under its split name with otherwise empty child discovery
            /// data, since only names are checked above.
            /// </summary>
            public DiscoveredTest InjectNCrunchMetadataIntoFrameworkTest(SplitFrameworkTest splitTest) =>
                new DiscoveredTest(splitTest.SplitTestName, TestDiscoveryData.CreateForChildTest(splitTest.Test, new string[0], new string[0], new string[0], new string[0], new string[0], null, false, 1, new TestSettingOverrides()), TransientClassMethodIdentifier.Null);
        }
    }
}
