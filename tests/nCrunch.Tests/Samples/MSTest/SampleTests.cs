/*
 * An MSTest class with a passing test carrying a category and an Owner property, a failing test,
 * two passing data rows, and a test that passes by throwing its expected exception.
 */
using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace MSTestSample
{
    [TestClass]
    public class SampleTests
    {
        [TestMethod, TestCategory("Fast"), TestProperty("Owner", "Sam")]
        public void Passes() => Assert.AreEqual(4, 2 + 2);

        [TestMethod]
        public void Fails() => Assert.AreEqual(5, 2 + 2);

        [DataTestMethod]
        [DataRow(1, 2)]
        [DataRow(2, 3)]
        public void Increments(int value, int expected) => Assert.AreEqual(expected, value + 1);

        [TestMethod, ExpectedException(typeof(InvalidOperationException))]
        public void Throws() => throw new InvalidOperationException();
    }
}
