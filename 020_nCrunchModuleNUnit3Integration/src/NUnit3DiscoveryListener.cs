/*
 * Turns the exploration XML that NUnit sends through its callback into framework test records.
 * Each callback parses the document and walks it recursively, carrying inherited categories
 * downward, skipping ignored tests, and resolving each test case's fixture and reflected method.
 * Results go into a dictionary that can hold several tests under one name.
 * GetFrameworkTestSearchResult is called after exploration: it rethrows a stored discovery error,
 * stamps the loaded test-case count, renames or merges tests whose names clash, and fills the
 * reused search result with the tests plus a duplicate-name warning or its removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Logging;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;

namespace nCrunch.Module.NUnit3.Integration
{
    internal class NUnit3DiscoveryListener : INUnit3CallbackHandler
    {
        private readonly TestName.Factory _testNameFactory;
        private readonly Assembly _testAssembly;
        private readonly ClrAssembly _wrappedTestAssembly;
        private readonly DiscoveredTestAssembly _discoveredTestAssembly;
        /// <summary>
        /// Set only when the walk ends with no tests and a skip reason that counts as a failure;
        /// GetFrameworkTestSearchResult then throws it.
        /// </summary>
        private string _discoveryError;
        private readonly FrameworkTestSearchResult _searchResult = new FrameworkTestSearchResult();
        /// <summary>
        /// Several tests may share a name here until GetFrameworkTestSearchResult separates them.
        /// </summary>
        private readonly Common.Containers.ListDictionary<TestName, NUnit3Test> _discoveredTestsByName = new Common.Containers.ListDictionary<TestName, NUnit3Test>(null);

        public NUnit3DiscoveryListener(TestName.Factory testNameFactory, Assembly testAssembly, ClrAssembly wrappedTestAssembly)
        {
            _testAssembly = testAssembly;
            _wrappedTestAssembly = wrappedTestAssembly;
            _testNameFactory = testNameFactory;
            _discoveredTestAssembly = new DiscoveredTestAssembly(wrappedTestAssembly);
        }

        /// <summary>
        /// Any failure, whether an XML parse error, a missing attribute or an unresolvable method,
        /// is logged rather than thrown, so tests added before the failure stay recorded.
        /// </summary>
        public void RaiseCallbackEvent(string eventArgument)
        {
            LoggingHelper.LogDetailedLine(eventArgument);

            try
            {
                XDocument discoveryXml = XDocument.Parse(eventArgument);
                discoverTests(discoveryXml);
            }
            catch (Exception e)
            {
                ServiceLocator.Get<ITestErrorLogger>().LogException(e);
            }
        }

        private void discoverTests(XDocument discoveryData)
        {
            var testCaseElements = new List<XElement>();
            getTestCaseElements(testCaseElements, discoveryData.Root);

            // The walk starts at the root with an empty category list.
            discoverChildTests(discoveryData.Root, new List<string>());
        }

        /// <summary>
        /// Categories declared on parent are appended to parentCategories, which callers always
        /// pass as a fresh copy, so sibling branches never see each other's categories.
        /// </summary>
        private void discoverChildTests(XElement parent, IList<string> parentCategories)
        {            
            resolveCategories(parentCategories, parent);

            string skipReason = null;

            foreach (XElement child in parent.Elements())
            {
                if (child.Name == "test-suite")
                {
                    // Each test-suite child overwrites skipReason with its own value, possibly
                    // null, so the last suite seen wins; the properties branch only fills it when
                    // it is still null.
                    skipReason = fetchProperty(child, "_SKIPREASON");
                    discoverChildTests(child, parentCategories.ToList());
                }
                else if (child.Name == "test-case")
                {
                    // getAttributeValue throws if runstate is missing on the test, its fixture or
                    // its direct parent.
                    string testRunState = getAttributeValue(child, "runstate");

                    XElement fixture = resolveFixture(child);
                    string fixtureState = getAttributeValue(fixture, "runstate");

                    string parentState = getAttributeValue(child.Parent, "runstate");

                    // A test is skipped when it, its resolved fixture or its immediate parent is
                    // Ignored.
                    if (testRunState != "Ignored" && fixtureState != "Ignored" && parentState != "Ignored")
                    {
                        string fixtureName = getAttributeValue(fixture, "classname");
                        string fullFixtureName = getAttributeValue(fixture, "fullname");
                        var categories = parentCategories.ToList();
                        resolveCategories(categories, child);

                        string methodName = getAttributeValue(child, "methodname");

                        // Overloads are not told apart: the first method with the matching name is
                        // taken.
                        MethodBase methodBase = resolvePhysicalMethod(fixtureName, methodName);

                        // FullName is null for some types, such as generic type parameters, so the
                        // short name is used instead.
                        var methodSignature = ClassMethodSignature.CreateForMethod(fixtureName, methodName, methodBase.GetParameters().Select(p => p.ParameterType.FullName ?? p.ParameterType.Name).ToArray());
                        var physicalMethod = new ClrMethod(_wrappedTestAssembly, methodBase);

                        var test = new FrameworkTest
                        {
                            TestName = _testNameFactory.CreateTestName(fullFixtureName, getAttributeValue(child, "name")),
                            ClassMethod = methodSignature,
                            IsExplicit = testRunState == "Explicit" || fixtureState == "Explicit" || parentState == "Explicit",
                            Categories = categories.ToArray(),
                            ShortDisplayName = resolveDescription(child),
                            FrameworkTimeout = resolveTimeout(child),
                            ApplicableMember = new DiscoveredTestMember(physicalMethod, physicalMethod.GetTransientIdentifier(), _wrappedTestAssembly.GetTypeByFullName(fixtureName), _discoveredTestAssembly)
                        };

                        // These NUnit ids later make up the run filter and let duplicate tests be
                        // merged.
                        test.FrameworkMetadata["NUnitId"] = getAttributeValue(child, "id");
                        test.FrameworkMetadata["NUnitFixtureId"] = getAttributeValue(fixture, "id");

                        LoggingHelper.LogDetailedLine("Discovered test: " + test.TestName);

                        _discoveredTestsByName.Add(test.TestName, new NUnit3Test(test, methodName));
                    }
                }
                else if (child.Name == "properties")
                {
                    if (skipReason == null)
                    {
                        foreach (XElement element in child.Elements())
                        {
                            if (getAttributeValue(element, "name") == "_SKIPREASON")
                            {
                                string value = getAttributeValue(element, "value");

                                if (value != null)
                                {
                                    skipReason = value;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                    discoverChildTests(child, parentCategories.ToList());
            }

            // Runs at every level of the recursion, but it checks the total found so far, so the
            // error is raised only when the whole walk has found nothing. Reasons of "Has no
            // TestFixtures" or starting with "No " are treated as an empty assembly rather than a
            // failure.
            if (_discoveredTestsByName.Count == 0)
            {
                if (skipReason != null && skipReason != "Has no TestFixtures" && !skipReason.StartsWith("No "))
                {
                    _discoveryError = "NUnit failed to discover the tests in this assembly: " + skipReason;
                    ServiceLocator.Get<ITestErrorLogger>().LogException(new UserException(_discoveryError));
                    return;
                }
            }

            Logger.LogLine("Discovered a total of " + _discoveredTestsByName.Count + " tests");
        }        

        /// <summary>
        /// Climbs past parents that lack a classname or that group cases, such as
        /// ParameterizedMethod, GenericMethod or Theory. For example, a test-case under a
        /// ParameterizedMethod under a fixture returns that fixture.
        /// </summary>
        private XElement resolveFixture(XElement testCaseElement)
        {
            XElement parent = testCaseElement.Parent;

            var parentType = tryGetAttributeValue(parent, "type");

            if (tryGetAttributeValue(parent, "classname") == null || parentType == "ParameterizedMethod" || parentType == "GenericMethod" || parentType == "Theory")
            {
                return resolveFixture(parent);
            }            

            return parent;
        }

        /// <summary>
        /// IsSet depends only on the property being present, so "500" yields set and 500 ms, "abc"
        /// yields set and 0 ms, and an absent property yields not set and 0 ms.
        /// </summary>
        private Timeout resolveTimeout(XElement testElement)
        {
            string timeoutString = fetchProperty(testElement, "Timeout");

            int timeoutInt;
            
            return new Timeout
            {
                IsSet = timeoutString != null,
                InMilliseconds = int.TryParse(timeoutString, out timeoutInt) ? timeoutInt : 0
            };
        }        

        private void resolveCategories(IList<string> categories, XElement testElement)
        {
            foreach (var propertiyElement in testElement.Elements("properties").Elements())
            {
                if (getAttributeValue(propertiyElement, "name") == "Category")
                {
                    categories.Add(getAttributeValue(propertiyElement, "value"));
                }
            }
        }

        private string resolveDescription(XElement testElement)
        {
            return fetchProperty(testElement, "Description");
        }

        /// <summary>
        /// Looks only at the element's own properties child. The first matching name wins, and an
        /// empty value is returned as null.
        /// </summary>
        private string fetchProperty(XElement testElement, string propertyName)
        {
            foreach (var propertiyElement in testElement.Elements("properties").Elements())
            {
                if (getAttributeValue(propertiyElement, "name") == propertyName)
                {
                    var value = getAttributeValue(propertiyElement, "value");
                    return value.IsEmptyOrNull() ? null : value;
                }
            }
            return null;
        }        

        /// <summary>
        /// Throws when the type is missing; First throws when no method of that name exists.
        /// </summary>
        private MethodBase resolvePhysicalMethod(string className, string methodName)
        {
            Type type = _testAssembly.GetType(className);

            if (type == null)
            {
                throw new Exception("Unable to resolve underlying type for NUnit fixture: " + className);
            }

            return type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).First(m => m.Name == methodName);            
        }

        /// <summary>
        /// Throws when the attribute is absent; tryGetAttributeValue returns null instead.
        /// </summary>
        private string getAttributeValue(XElement element, string valueName)
        {
            return element.Attributes().First(a => a.Name == valueName).Value;
        }

        private string tryGetAttributeValue(XElement element, string valueName) =>
            element.Attributes().FirstOrDefault(a => a.Name == valueName)?.Value;

        /// <summary>
        /// Depth-first collection of every test-case descendant into the supplied list.
        /// </summary>
        private void getTestCaseElements(List<XElement> allTestCaseElements, XElement parentElement)
        {
            foreach (XElement child in parentElement.Elements())
            {
                if (child.Name == "test-case")
                    allTestCaseElements.Add(child);
                getTestCaseElements(allTestCaseElements, child);
            }
        }

        public string GetCallbackResult()
        {
            return null;
        }

        /// <summary>
        /// Depends on a prior exploration callback; without one the result is empty.
        /// </summary>
        public FrameworkTestSearchResult GetFrameworkTestSearchResult(int? testCaseCount)
        {
            if (_discoveryError != null)
                throw new UserException(_discoveryError);

            var testsWithDuplicateNames = new List<string>();
            
            var testCaseCountString = testCaseCount?.ToString();

            // Iterates a snapshot because clashing entries are removed and re-added during the
            // loop.
            foreach (var discoveredTest in _discoveredTestsByName.ToArray())
            {
                if (testCaseCount != null)
                {
                    foreach (var test in discoveredTest.Value)
                    {
                        // Every test carries the count NUnit reported at load, which RunTests
                        // later compares against a fresh load.
                        test.FrameworkTest.FrameworkMetadata["NUnitSuiteTestCaseCount"] = testCaseCountString;
                    }
                }

                if (discoveredTest.Value.Count > 1)
                {                  
                    // This can occur when a user writes a test that has TestCase attributes referring to non-overloaded methods
                    // We have to resort to generating test names based on the combination of all included TestCases and
                    // the method name.    

                    _discoveredTestsByName.RemoveAll(discoveredTest.Key);

                    foreach (var discoveredTestSameName in discoveredTest.Value)
                    {
                        // The new name keeps the fixture and prefixes the method name, so two
                        // "Case(1)" tests from methods A and B become "A:Case(1)" and "B:Case(1)".
                        var newTestName = _testNameFactory.CreateTestName(discoveredTestSameName.FrameworkTest.TestName.FixtureNameWithParameters, discoveredTestSameName.MethodName + ":" + discoveredTestSameName.FrameworkTest.TestName.TestNameWithParameters);                        
                        // If even the new name clashes, the test is dropped and its NUnit id is
                        // appended to the kept one. For example, ids 0-1001 and 0-1002 become
                        // "0-1001,0-1002", so running the kept test runs both.
                        if (_discoveredTestsByName.ContainsKey(newTestName))
                        {

                            Logger.LogLine("NUnit test {0} has already been reported and is a duplicate of another test", discoveredTestSameName.FrameworkTest.TestName);

                            testsWithDuplicateNames.Add(discoveredTestSameName.FrameworkTest.TestName.ToString());

                            NUnit3Test existingTest = _discoveredTestsByName.Get(newTestName).First();

                            string NUnitId = existingTest.FrameworkTest.FrameworkMetadata["NUnitId"];
                            NUnitId += "," + discoveredTestSameName.FrameworkTest.FrameworkMetadata["NUnitId"];

                            existingTest.FrameworkTest.FrameworkMetadata["NUnitId"] = NUnitId;
                            continue;
                        }

                        discoveredTestSameName.FrameworkTest.TestName = newTestName;
                        _discoveredTestsByName.Add(newTestName, discoveredTestSameName);
                    }
                }
            }

            // The search result is a reused field, so earlier contents are cleared.
            _searchResult.FrameworkTests.Clear();
            foreach (var discoveredTest in _discoveredTestsByName)
                _searchResult.FrameworkTests.Add(discoveredTest.Value.Single().FrameworkTest);

            if (testsWithDuplicateNames.Count > 0)
            {
                // Any merged duplicate adds the warning; otherwise the warning is listed as
                // removed.
                _searchResult.WarningsWithHintText.Add(new WarningWithHintText(Warnings.NUnitTestsWithSameName.Id, testsWithDuplicateNames.JoinAsStrings("\r\n")));
            }
            else
                _searchResult.RemovedWarnings.Add(Warnings.NUnitTestsWithSameName.Id);

            return _searchResult;
        }
    }
}
