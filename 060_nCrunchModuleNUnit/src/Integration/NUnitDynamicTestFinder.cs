/*
 * Walks the test tree that NUnit 2 builds for an assembly and turns each runnable or explicit test
 * case into an nCrunch FrameworkTest. Each FrameworkTest is stored, together with its NUnit test,
 * in _discoveredTestsByName. Names are formed from the enclosing fixture's full name and the NUnit
 * test name, and inherited tests are rewritten as "BaseType:Name". Each FrameworkTest also records
 * NUnit's runtime ID, and the chain of IDs up to the root, in its metadata.
 * NUnitExplicitTestRepository reads these to select tests to run, and
 * TestsToRunAreUsingNUnitIdentifiers checks for the marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Logging;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;
using NUnit.Core;
using TestName = nCrunch.Common.TestName;

namespace nCrunch.Module.NUnit.Integration
{
    public partial class NUnitDynamicTestFinder
    {
        /// <summary>
        /// Every test accepted by findTestCasesInNUnitOutput is added here under its nCrunch test
        /// name, paired with the NUnit test it came from.
        /// </summary>
        private ListDictionary<TestName, NUnit2Test> _discoveredTestsByName = new ListDictionary<TestName, NUnit2Test>();

        /// <summary>
        /// These three fields are dereferenced while tests are converted, so they must be set
        /// before findTestCasesInNUnitOutput runs.
        /// </summary>
        private TestName.Factory _testNameFactory;
        private ClrAssembly _wrappedAssembly;
        private DiscoveredTestAssembly _testAssembly;

        /// <summary>
        /// Only the first pending test is inspected, so the list must not be empty, because First
        /// throws on an empty list. The check compares against true.ToString(), which is "True",
        /// the same text written into the metadata during discovery.
        /// </summary>
        public static bool TestsToRunAreUsingNUnitIdentifiers(IList<PendingTest> testsToRun)
        {
            return testsToRun.First().FrameworkMetadata.TryGet("UsesRuntimeIdentifier") == true.ToString();
        }

        private void findTestCasesInNUnitOutput(Test test, bool hasExplicitParent)
        {
            // A suite's children are visited only when the suite itself is Runnable or Explicit.
            // An explicit suite passes the explicit flag down to every test beneath it.
            if (test.IsSuite && test.Tests != null)
            {
                foreach (var child in test.Tests)
                {
                    if ((test.RunState == RunState.Runnable || test.RunState == RunState.Explicit))
                        findTestCasesInNUnitOutput(child, test.RunState == RunState.Explicit || hasExplicitParent);
                }
            }
            else
            {
                if (test.RunState == RunState.Runnable || test.RunState == RunState.Explicit)
                {
                    Logger.LogLine("Found NUnit test: {0}, with ID {1}", test.TestName.FullName, test.TestName.TestID);

                    // Every runnable leaf is cast to TestMethod, so a leaf of any other type would
                    // throw here. Any generic argument list is cut off the fixture type name
                    // before the lookup, for example "Ns.Fixture`1[[System.Int32...]]" becomes
                    // "Ns.Fixture`1".
                    var method = ((TestMethod)test).Method;
                    var clrMethod = new ClrMethod(_wrappedAssembly, method);
                    var frameworkTest = new FrameworkTest
                        {
                            TestName = convertNUnitTestToExplicitTestId(test, false),
                            Categories = resolveCategories(test),
                            IsExplicit = test.RunState == RunState.Explicit || hasExplicitParent,
                            ApplicableMember = new DiscoveredTestMember(
                                clrMethod,
                                clrMethod.GetTransientIdentifier(),
                                _wrappedAssembly.GetTypeByFullName(test.FixtureType.FullName.GetAllTextBeforeSubstring("[")),
                                _testAssembly)
                        };
                    frameworkTest.ClassMethod = ClassMethodSignature.CreateForMethod(test.FixtureType.FullName, method.Name, method.GetParameters().Select(p => p.ParameterType.FullName).ToArray());

                    frameworkTest.FrameworkMetadata["UsesRuntimeIdentifier"] = true.ToString();
                    frameworkTest.FrameworkMetadata["NUnitId"] = test.TestName.TestID.ToString();
                    frameworkTest.FrameworkMetadata["NUnitIdChain"] = createIdChain(test);
                    frameworkTest.FrameworkMetadata["NUnitDescription"] = test.Description;

                    _discoveredTestsByName.Add(frameworkTest.TestName, new NUnit2Test(frameworkTest, test));
                }
                else if (test.RunState == RunState.NotRunnable && test.IgnoreReason == "Category name must not contain ',', '!', '+' or '-'")
                {
                    throw new UserException(convertNUnitTestToExplicitTestId(test, false).FullTestName + ": " + test.IgnoreReason);
                }
            }
        }

        /// <summary>
        /// Builds the IDs from the test up to the root, joined with commas and with the test's own
        /// ID first, for example "12,11,3,1".
        /// </summary>
        private string createIdChain(Test test)
        {
            var chain = new StringBuilder();
            for (Test current = test; current != null; current = current.Parent)
            {
                if (chain.Length > 0)
                    chain.Append(",");
                chain.Append(current.TestName.TestID);
            }
            return chain.ToString();
        }

        /// <summary>
        /// Collects the test's own categories plus those of every ancestor. Duplicates are removed
        /// without regard to case, and the first spelling found is kept.
        /// </summary>
        private string[] resolveCategories(Test test)
        {
            var categories = new List<string>(test.Categories.Cast<string>());
            for (var parent = test.Parent; parent != null; parent = parent.Parent)
                categories.AddRange(parent.Categories.Cast<string>());
            return categories.Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray();
        }

        private TestName convertNUnitTestToExplicitTestId(Test test, bool useMethodNameInTestName)
        {
            var testFixture = getTestFixtureForTest(test);
            if (testIsInheritedFromAnotherType(test))
            {
                // For an inherited test that is not a theory or test case, the NUnit name is
                // expected to start with the base fixture name and one separator character, and
                // that prefix is removed. For example, "Base.Foo" with base name "Base" gives
                // Substring(5, 3) = "Foo", and the final name is "Base:Foo". Theory and test case
                // children keep their NUnit name unchanged.
                var baseFixtureName = ((TestMethod)test).Method.DeclaringType.Name;

                var testName = testIsNUnitTheoryOrTestCase(test)
                                   ? test.TestName.Name
                                   : test.TestName.Name.Substring(baseFixtureName.Length + 1, test.TestName.Name.Length - baseFixtureName.Length - 1);

                if (useMethodNameInTestName)
                    testName = ensureNUnitNameContainsMethod(test, testName);

                var inheritedTestName = _testNameFactory.CreateTestName(testFixture.TestName.FullName, baseFixtureName + ":" + testName);
                Logger.LogLine("Structured inherited test Id into form: " + inheritedTestName);

                return inheritedTestName;
            }

            var structuredTestName = test.TestName.Name;
            if (useMethodNameInTestName)
                structuredTestName = ensureNUnitNameContainsMethod(test, structuredTestName);

            return _testNameFactory.CreateTestName(testFixture.TestName.FullName, structuredTestName);
        }

        /// <summary>
        /// Prefixes "Method:" unless the name already starts with the method name. For example,
        /// "Foo(1)" for method Foo stays as it is, while "Case1" becomes "Foo:Case1".
        /// </summary>
        private string ensureNUnitNameContainsMethod(Test test, string name)
        {
            if (!name.StartsWith(test.MethodName))
                return test.MethodName + ":" + name;
            return name;
        }

        /// <summary>
        /// The search starts at the parent, so the test itself never counts as its own fixture. The
        /// first pass takes the nearest NUnitTestFixture ancestor. The second pass falls back to an
        /// ancestor whose ClassName equals the fixture type's full name. If neither pass finds one,
        /// an exception is thrown.
        /// </summary>
        private Test getTestFixtureForTest(Test test)
        {
            var current = test;
            while (current != null)
            {
                current = current.Parent;
                if (current is NUnitTestFixture)
                    return current;
            }

            current = test;
            while (current != null)
            {
                current = current.Parent;
                if (current != null && current.ClassName == test.FixtureType.FullName)
                    return current;
            }

            throw new Exception("Unable to find test fixture for test: " + test.TestName.FullName);
        }

        private bool testIsNUnitTheoryOrTestCase(Test test)
        {
            // This reads Parent without a null check, so it must only be called for tests that
            // have a parent.
            return test.Parent.TestType == "Theory" || test.Parent.TestType == "ParameterizedTest";
        }

        private bool testIsInheritedFromAnotherType(Test test)
        {
            // A test counts as inherited when the fixture type's full name differs from the full
            // name of the type that declares the method. Tests that are not TestMethod instances,
            // or that have no Method, are never treated as inherited.
            var testMethod = test as TestMethod;
            if (testMethod != null && testMethod.Method != null && testMethod.FixtureType.FullName != testMethod.Method.DeclaringType.FullName)
                return true;
            return false;
        }
    }
}
