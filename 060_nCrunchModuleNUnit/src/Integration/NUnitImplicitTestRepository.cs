/*
 * Builds lookup tables that translate NUnit's full names for the selected tests into the host's
 * test names, and answers which NUnit names should run. The constructor registers every form a
 * selected test might be reported under: name segments, fixture names with parameters, full names
 * with ':' turned into '.', and class-less forms for tests whose fixture may be inherited.
 * ContainsTest and both lookups first normalise NUnit's name by dropping bracketed content, so a
 * name only matches if it normalises to one of the registered keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestExecution;
using System.Text;
using NUnitTestName = NUnit.Core.TestName;

namespace nCrunch.Module.NUnit.Integration
{
    public class NUnitImplicitTestRepository: NUnitTestRepositoryBase, INUnitTestRepository
    {
        /// <summary>
        /// Keyed by a candidate NUnit name; when two tests produce the same key, the one registered
        /// last wins.
        /// </summary>
        private readonly Dictionary<string, TestName> _testNamesByPossibleNUnitName = new Dictionary<string,TestName>();
        private readonly Dictionary<string, TestName> _fixtureNamesByPossibleNUnitName = new Dictionary<string,TestName>();
        /// <summary>
        /// Every name that should pass the filter, including segments and fixture names, so it
        /// holds more entries than the two dictionaries.
        /// </summary>
        private readonly HashSet<string> _nunitTestsToRun = new HashSet<string>();

        public NUnitImplicitTestRepository(IList<PendingTest> testsToRun): base(testsToRun)
        {
            var testNames = testsToRun.Select(t => t.TestName).ToArray();

            addTestNameAndSuiteSegments(testNames.Select(t => t.FullTestName));
            addPossibleInheritedTestNamesForTheoryTests(testNames);

            // The empty string stands for the root namespace, so a lookup that reduces to no
            // namespace still matches.
            _nunitTestsToRun.Add(string.Empty); // Root-level namespace

            foreach (var test in testNames)
            {
                // The fixture name with parameters maps to the plain fixture name, letting a
                // parameterised fixture suite resolve to its fixture's record.
                _fixtureNamesByPossibleNUnitName[test.FixtureNameWithParameters] = test.TestFixtureName;
                _nunitTestsToRun.Add(test.FixtureNameWithParameters);
                
                // Each ':' becomes '.', the separator NUnit reports, so "A:B" is stored as "A.B".
                var testName = test.FullTestName.Replace(":", ".");
                _testNamesByPossibleNUnitName[testName] = test;
                _nunitTestsToRun.Add(testName);
            }
        }

        private void addTestNameAndSuiteSegments(IEnumerable<string> testsToRun)
        {
            var segmenter = new NUnitTestNameSegmenter();
            foreach(var name in segmenter.GetNameSegments(testsToRun))
                _nunitTestsToRun.Add(name);
        }

        private void addPossibleInheritedTestNamesForTheoryTests(IEnumerable<TestName> testsToRun)
        {
            foreach (var test in testsToRun)
            {
                // Only names with a ':' get an extra form; for "X:Y" the index is 1 and the text
                // after it is "Y".
                var parameterStart = test.TestNameWithParameters.IndexOf(':');
                if (parameterStart >= 0)
                {
                    var parameters = test.TestNameWithParameters.Substring(parameterStart + 1,
                        test.TestNameWithParameters.Length - parameterStart - 1);
                    // For "X:Y" this registers FixtureNameWithParameters + ".Y" as another way
                    // NUnit may report the same test.
                    var missingClassForm = test.FixtureNameWithParameters + '.' + parameters;  // Remove the class name, since the nunit class name might be inherited
                    _nunitTestsToRun.Add(missingClassForm);
                    _testNamesByPossibleNUnitName[missingClassForm] = test;
                }
            }
        }

        public bool ContainsTest(NUnitTestName nUnitTestName)
        {
            // Normalised first so that parameter lists and generic arguments in NUnit's name don't
            // prevent a match.
            var aligned = alignTestNameWithNCrunchTestId(nUnitTestName.FullName);

            if (_nunitTestsToRun.Contains(aligned))
                return true;

            // When a test case or theory test inherits its test fixture from another
            // assembly, NUnit will report the inherited fixture name.  Because this name
            // isn't a real, it won't match the fixtures we have definitions for, so
            // we can try to recover such matches here.
            var possibleInheritedFullName = getPossibleInheritedTestName(aligned);

            // A name with no dot has no inherited form to try.
            if (possibleInheritedFullName == null)
                return false;

            return _nunitTestsToRun.Contains(possibleInheritedFullName);
        }

        /// <summary>
        /// Drops everything inside (), [] and &lt;&gt; and writes "`1" where each '&gt;' closes.
        /// "Ns.Fixture(1).Method(2)" gives "Ns.Fixture.Method", and "Ns.Gen&lt;int&gt;.M" gives
        /// "Ns.Gen`1.M"; "`1" is written whatever the number of type arguments.
        /// </summary>
        private string alignTestNameWithNCrunchTestId(string testName)
        {
            // Names without any opening bracket are returned unchanged without building a new
            // string.
            if (!testName.Any(c => c == '(' || c == '<' || c == '['))
                return testName;
            
            var buffer = new StringBuilder(testName.Length);

            int bracketDepth = 0;
            for (var i = 0; i < testName.Length; i++)
            {
                var current = testName[i];
                switch (current)
                {
                    case '(':
                    case '<':
                    case '[':
                        bracketDepth++;
                        break;

                    case ')':
                    case ']':
                        bracketDepth--;
                        break;

                    case '>':
                        bracketDepth--;
                        buffer.Append("`1");
                        break;

                    default:
                        // Characters are kept only at depth zero, so nested brackets are skipped
                        // along with their contents.
                        if (bracketDepth == 0)
                            buffer.Append(current);
                        break;
                }
            }

            return buffer.ToString();
        }

        private static string getPossibleInheritedTestName(string testName)
        {
            // Turns the last '.' into ':', so "Ns.Fixture.Case" becomes "Ns.Fixture:Case".
            var lastDotIndex = testName.LastIndexOf('.');
            return lastDotIndex < 0 ? null : testName.Substring(0, lastDotIndex) + ":" + testName.Substring(lastDotIndex + 1, testName.Length - lastDotIndex - 1);
        }

        public TestName GetTestIdFromNUnitName(string nUnitTestName, string nUnitTestId)
        {
            // The id argument is not used; only the normalised name is looked up.
            return _testNamesByPossibleNUnitName.TryGet(alignTestNameWithNCrunchTestId(nUnitTestName));
        }

        public TestName GetFixtureIdFromNUnitName(string nUnitFixtureName)
        {
            return _fixtureNamesByPossibleNUnitName.TryGet(alignTestNameWithNCrunchTestId(nUnitFixtureName));
        }

        public bool ContainsSetUpFixture(NUnitTestName setUpFixtureName)
        {
            // A set up fixture is included when its namespace is among the names to run.
            var namespaceFromSetUpFixtureName = getNamespaceFromSetUpFixtureName(setUpFixtureName);
            return _nunitTestsToRun.Contains(namespaceFromSetUpFixtureName);
        }
    }
}
