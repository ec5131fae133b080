/*
 * NUnit 3 tests with no fixture attribute: Passes in category Fast, Fails, two passing Increments
 * cases, an ignored test, and an explicit test that passes.
 */
using NUnit.Framework;

namespace NUnit3Sample
{
    public class SampleTests
    {
        [Test, Category("Fast")]
        public void Passes() => Assert.AreEqual(4, 2 + 2);

        [Test]
        public void Fails() => Assert.AreEqual(5, 2 + 2);

        [TestCase(1, 2)]
        [TestCase(2, 3)]
        public void Increments(int value, int expected) => Assert.AreEqual(expected, value + 1);

        [Test, Ignore("Not ready")]
        public void Ignored() => Assert.Fail();

        [Test, Explicit]
        public void RunsOnlyWhenAsked() => Assert.Pass();
    }
}
