using nCrunch.Client.Model;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Common;
using nCrunch.TestExecution;
using Xunit;

namespace nCrunch.Tests.Client
{
    public class TestSelectorExpressionTests
    {
        /// <summary>
        /// The component carries only its DteName, and the categories go through to the framework
        /// test unchanged.
        /// </summary>
        private static ModelTest createTest(string project, string fixture, string test, bool pinned, params string[] categories)
        {
            var name = new TestName.Factory(new ComponentUniqueName(project)).CreateTestName(fixture, test);
            var frameworkTest = new FrameworkTest { TestFrameworkName = "NUnit", TestName = name, Categories = categories };
            var discoveryData = TestDiscoveryData.CreateForChildTest(frameworkTest, null, null, null, null, new string[0], null, false, 1, null);
            return new ModelTest(name, new ModelComponent { DteName = project }, discoveryData) { IsPinned = pinned };
        }

        [Theory]
        [InlineData("IsPinned")]
        [InlineData("(HasCategory 'Fast' AND IsPinned)")]
        [InlineData("(FullNameMatchesRegex '.*Slow.*' OR (IsInProjectWithName 'Core.Tests' AND ExecutesLongerThan '500'))")]
        [InlineData(@"(HasCategory 'it\'s' OR HasCategory 'a\\b')")]
        public void ExpressionsSurviveTextAndBinaryRoundTrips(string expression)
        {
            var node = SelectorNode.FromString(expression);

            // The text form must reproduce the input exactly, parentheses included.
            Assert.Equal(expression, node.ToString());
            // The binary round trip is checked through node equality, not through the text.
            Assert.Equal(node, SelectorNode.FromBinary(node.ToBinary()));
        }

        [Theory]
        [InlineData("(IsPinned AND HasCategory 'Fast'")]
        [InlineData("IsNothingKnown")]
        [InlineData("HasCategory Fast")]
        [InlineData("ExecutesLongerThan 'soon'")]
        [InlineData("IsPinned 'x'")]
        public void MalformedExpressionsAreRejected(string expression)
        {
            Assert.Throws<UserException>(() => SelectorNode.FromString(expression));
        }

        [Theory]
        [InlineData("(HasCategory 'fast' AND IsPinned)", true, false)]
        [InlineData("(IsNotPinned OR HasCategory 'Fast')", true, true)]
        [InlineData("(FullNameMatchesRegex 'Fixture.?A$' OR DoesNotHaveCategory 'Fast')", true, true)]
        [InlineData("(IsInProjectWithName 'core.tests' AND IsNotFixtureTest)", true, false)]
        [InlineData("(HasCategory 'Slow' OR IsPinned AND HasCategory 'Fast')", true, false)]
        [InlineData("(ProjectNameMatchesRegex 'Other' OR (IsNotPinned AND HasCategory 'Slow'))", false, true)]
        public void ExpressionsMatchTestsLeftToRight(string expression, bool matchesPinnedFastTest, bool matchesUnpinnedSlowTest)
        {
            // The two tests differ in project, pinning, category and test name, so each row can
            // tell them apart.
            var pinnedFastTest = createTest("Core.Tests", "Ns.Fixture", "A", true, "Fast");
            var unpinnedSlowTest = createTest("Other.Tests", "Ns.Fixture", "B", false, "Slow");
            var node = SelectorNode.FromString(expression);

            Assert.Equal(matchesPinnedFastTest, node.Evaluate(pinnedFastTest));
            Assert.Equal(matchesUnpinnedSlowTest, node.Evaluate(unpinnedSlowTest));
        }
    }
}
