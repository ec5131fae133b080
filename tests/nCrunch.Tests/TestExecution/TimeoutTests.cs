/*
 * Checks that TimeoutValueReflector reads a test's timeout from the method's attribute, else from
 * its fixture's, and tells whether the framework enforces it. TimeoutAttribute classes declared
 * here under the NCrunch and NUnit full names decorate two nested fixtures, and each case reflects
 * over this test assembly.
 */
using System;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;
using Xunit;

namespace nCrunch.Tests.TestExecution
{
    public class TimeoutTests
    {
        /// <summary>
        /// A null method asks for the fixture's own 1000, NoTimeout inherits it, FrameworkTimeout's
        /// NUnit 3000 is enforced by the framework, and a fixture without the attribute yields
        /// null.
        /// </summary>
        [Theory]
        [InlineData(typeof(FixtureWithTimeout), null, 1000, false)]
        [InlineData(typeof(FixtureWithTimeout), "OwnTimeout", 2000, false)]
        [InlineData(typeof(FixtureWithTimeout), "NoTimeout", 1000, false)]
        [InlineData(typeof(FixtureWithTimeout), "FrameworkTimeout", 3000, true)]
        [InlineData(typeof(FixtureWithoutTimeout), "NoTimeout", null, false)]
        public void TestTimeoutComesFromTheMethodElseItsFixture(Type fixture, string method, int? expectedTimeout, bool enforcedByFramework)
        {
            var reflector = new TimeoutValueReflector(new ClrAssembly(fixture.Assembly));
            var classMethod = method == null
                ? ClassMethodSignature.CreateForClass(fixture.FullName)
                : ClassMethodSignature.CreateForMethod(fixture.FullName, method, new string[0]);

            var timeout = reflector.GetTestTimeout(classMethod);

            Assert.Equal(expectedTimeout, timeout?.Value);
            // A null timeout counts as not enforced through the ?? false.
            Assert.Equal(enforcedByFramework, timeout?.IsEnforcedByFramework ?? false);
        }

        [NCrunch.Framework.Timeout(1000)]
        public class FixtureWithTimeout
        {
            [NCrunch.Framework.Timeout(2000)]
            public void OwnTimeout() { }

            public void NoTimeout() { }

            [NUnit.Framework.Timeout(3000)]
            public void FrameworkTimeout() { }
        }

        public class FixtureWithoutTimeout
        {
            public void NoTimeout() { }
        }
    }
}

// The timeout attributes are found by their full names, whichever assembly declares them: NCrunch's
// keeps its value in a Properties dictionary, NUnit 3's in a _timeout field beside a property bag.
namespace NCrunch.Framework
{
    public class TimeoutAttribute : Attribute
    {
        /// <summary>
        /// The timeout is stored under the key "Timeout" in the Properties table rather than in a
        /// field.
        /// </summary>
        public TimeoutAttribute(int timeout) { Properties = new System.Collections.Hashtable { { "Timeout", timeout } }; }
        public System.Collections.IDictionary Properties { get; }
    }
}

namespace NUnit.Framework
{
    public class TimeoutAttribute : Attribute
    {
        /// <summary>
        /// The value is kept only in this field, since Properties returns null.
        /// </summary>
        private readonly int _timeout;
        public TimeoutAttribute(int timeout) { _timeout = timeout; }
        public object Properties => null;
    }
}
