/*
 * An NUnit 2 fixture whose SetUp sets _two before each test; Fails writes "adding up" then fails,
 * Increments(2,4) fails since 2 + 1 is 3, and the explicit test fails when asked.
 */
using System;
using NUnit.Framework;

namespace NUnit2Sample
{
    [TestFixture]
    public class SampleTests
    {
        private int _two;

        [SetUp]
        public void SetUp() => _two = 2;

        [Test]
        public void Passes() => Assert.AreEqual(4, _two + 2);

        [Test, Category("Slow")]
        public void Fails()
        {
            Console.WriteLine("adding up");
            Assert.AreEqual(5, _two + 2);
        }

        [TestCase(1, 2)]
        [TestCase(2, 4)]
        public void Increments(int value, int expected) => Assert.AreEqual(expected, value + 1);

        [Test, Explicit]
        public void RunsOnlyWhenAsked() => Assert.Fail("explicit");
    }
}
