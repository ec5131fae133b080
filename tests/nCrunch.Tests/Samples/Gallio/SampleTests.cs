/*
 * An MbUnit fixture with a passing test, an ignored test, and a failing test in category Slow that
 * writes "adding up" first.
 */
using System;
using MbUnit.Framework;

namespace GallioSample
{
    [TestFixture]
    public class SampleTests
    {
        [Test]
        public void Passes() => Assert.AreEqual(4, 2 + 2);

        [Test, Category("Slow")]
        public void Fails()
        {
            Console.WriteLine("adding up");
            Assert.AreEqual(5, 2 + 2);
        }

        [Test, Ignore("Not ready")]
        public void Ignored() => Assert.AreEqual(0, 1);
    }
}
