/*
 * Base for a reportable MSTest fixture or test. It keeps the names set, fixture type, intercepting
 * context and test name, and starts Passed at true. It gives derived classes a check for a
 * TestContext parameter and a lookup of attributed methods.
 */
using System;
using System.Linq;
using System.Reflection;
using nCrunch.Common;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSTest.Integration
{
	class MSTestReportingTest
	{
        private readonly ReflectedType _fixtureType;
	    private MSTestNames _names;

	    public MSTestReportingTest(MSTestNames names, TestName testName, ReflectedType fixtureType, MSTestInterceptingContext testContext)
	    {
            _names = names;
            _fixtureType = fixtureType;
			TestContext = testContext;
            TestName = testName;
            Passed = true;
	    }

	    protected MSTestInterceptingContext TestContext { get; private set; }

        public ReflectedType FixtureType
        {
            get { return _fixtureType; }
        }

        public bool Passed { get; protected set; }

        public TestName TestName { get; protected set; }

        protected bool HasTestContextParameter(ReflectedMethod method)
        {
            // Matches only a single parameter whose namespace and short name equal the configured
            // TestContext names.
            if (method.ParameterCount != 1)
                return false;

            var type = method.ParameterTypes.Single();
            if (type.Namespace != _names.TestContextNamespace)
                return false;

            if (type.ShortName != _names.TestContextShortTypeName)
                return false;

            return true;
        }

        protected ReflectedMethod[] GetAttributedMethods(string attributeName)
        {
            // Keeps only parameterless methods, then those carrying attributeName according to
            // ImplementsAttributeWithoutInheritance.
            return _fixtureType.GetMethodsWithNonRepeatingInheritance(m => m.ParameterCount == 0).Where(m => m.ImplementsAttributeWithoutInheritance(attributeName)).ToArray();
        }
	}
}
