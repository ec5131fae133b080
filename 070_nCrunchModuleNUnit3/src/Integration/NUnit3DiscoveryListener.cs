/*
 * Turns NUnit's exploration XML, which arrives as a callback string, into FrameworkTest records.
 * RaiseCallbackEvent parses each payload, and discoverChildTests walks it recursively, passing a
 * copy of the inherited categories into each branch. Each test-case that is not Ignored on itself,
 * its fixture or its direct container is stored under its TestName. GetFrameworkTestSearchResult
 * then renames name collisions and merges any that still clash. It also reports or withdraws the
 * duplicate-name warning, or throws a skip reason recorded while no tests existed.
 */
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.DependencyInjection;
using nCrunch.Common.Logging;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;
using nCrunch.TestExecution.Warnings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace nCrunch.Module.NUnit3.Integration
{
	internal class NUnit3DiscoveryListener : INUnit3CallbackHandler
	{
		private readonly TestName.Factory _testNameFactory;
		private readonly Assembly _testAssembly;
		private readonly ClrAssembly _wrappedTestAssembly;

		private readonly FrameworkTestSearchResult _searchResult = new FrameworkTestSearchResult();
		/// <summary>
		/// Keyed by TestName with a list of tests per key, so duplicates survive discovery until
		/// GetFrameworkTestSearchResult resolves them.
		/// </summary>
		private readonly ListDictionary<TestName, NUnit3Test> _discoveredTestsByName = new ListDictionary<TestName, NUnit3Test>();
		private readonly DiscoveredTestAssembly _discoveredTestAssembly;
		private string _discoveryError;

		public NUnit3DiscoveryListener(TestName.Factory testNameFactory, Assembly testAssembly, ClrAssembly wrappedTestAssembly)
		{
			_testAssembly = testAssembly;

			_wrappedTestAssembly = wrappedTestAssembly;
			_testNameFactory = testNameFactory;
			_discoveredTestAssembly = new DiscoveredTestAssembly(wrappedTestAssembly);
		}

		/// <summary>
		/// Any failure, such as malformed XML or a missing attribute, is logged instead of
		/// rethrown. Tests added before the failure stay recorded.
		/// </summary>
		public void RaiseCallbackEvent(string eventArgument)
		{
			LoggingHelper.LogDetailedLine(eventArgument);

			try
			{
				var result = System.Xml.Linq.XDocument.Parse(eventArgument);
				discoverTests(result);
			}
			catch (Exception ex)
			{
				ServiceLocator.Get<ITestErrorLogger>().LogException(ex);
			}
		}

		private void discoverTests(XDocument discoveryData)
		{
			var allTestCaseElements = new List<XElement>();
			getTestCaseElements(allTestCaseElements, discoveryData.Root);

			discoverChildTests(discoveryData.Root, new List<string>());
		}

		/// <summary>
		/// Adds the parent's Category properties to parentCategories. Callers always pass a fresh
		/// copy, so sibling branches never share entries.
		/// </summary>
		private void discoverChildTests(XElement parent, IList<string> parentCategories)
		{
			resolveCategories(parentCategories, parent);

			// Skip reason for this level. A child suite's _SKIPREASON overwrites it, and a
			// properties element fills it only while it is still null.
			string skipTests = null;
			foreach (var child in parent.Elements())
			{
				if (child.Name == "test-suite")
				{
					skipTests = fetchProperty(child, "_SKIPREASON");
					discoverChildTests(child, parentCategories.ToList());
				}
				else if (child.Name == "test-case")
				{
					var ignoreStatus = getAttributeValue(child, "runstate");
					var fixtureElement = resolveFixture(child);
					var fixtureIgnoreStatus = getAttributeValue(fixtureElement, "runstate");
					var containerIgnoreStatus = getAttributeValue(child.Parent, "runstate");

					// A case is kept unless any of the three levels reads Ignored. For example, a
					// Runnable case inside an Ignored fixture is dropped.
					if (ignoreStatus != "Ignored" && fixtureIgnoreStatus != "Ignored" && containerIgnoreStatus != "Ignored")
					{
						var fixtureName = getAttributeValue(fixtureElement, "classname");
						var fixtureFullName = getAttributeValue(fixtureElement, "fullname");
						var categories = parentCategories.ToList();
						resolveCategories(categories, child);
						var methodName = getAttributeValue(child, "methodname");
						// Throws if the fixture class is missing from the loaded assembly. With
						// overloads, the first method of that name is used.
						var physicalMethod = resolvePhysicalMethod(fixtureName, methodName);

						// Generic parameter types have no FullName, so their plain Name is used
						// instead.
						var classMethod = ClassMethodSignature.CreateForMethod(fixtureName, methodName, physicalMethod.GetParameters().Select(p => p.ParameterType.FullName ?? p.ParameterType.Name).ToArray());
						var wrappedMethod = new ClrMethod(_wrappedTestAssembly, physicalMethod);
						var detectedTest = new FrameworkTest
						{
							TestName = _testNameFactory.CreateTestName(fixtureFullName, getAttributeValue(child, "name")),
							ClassMethod = classMethod,
							IsExplicit = ignoreStatus == "Explicit" || fixtureIgnoreStatus == "Explicit" || containerIgnoreStatus == "Explicit",
							Categories = categories.ToArray(),
							ShortDisplayName = resolveDescription(child),
							FrameworkTimeout = resolveTimeout(child),
							ApplicableMember = new DiscoveredTestMember(wrappedMethod, wrappedMethod.GetTransientIdentifier(), _wrappedTestAssembly.GetTypeByFullName(fixtureName), _discoveredTestAssembly)
						};
						detectedTest.FrameworkMetadata["NUnitId"] = getAttributeValue(child, "id");
						detectedTest.FrameworkMetadata["NUnitFixtureId"] = getAttributeValue(fixtureElement, "id");

						LoggingHelper.LogDetailedLine("Discovered test: " + detectedTest.TestName);

						_discoveredTestsByName.Add(detectedTest.TestName, new NUnit3Test(detectedTest, methodName));
					}
				}
				else if (child.Name == "properties")
				{
					if (skipTests == null)
					{
						foreach (var properties in child.Elements())
						{
							if (getAttributeValue(properties, "name") == "_SKIPREASON")
							{
								var skipValue = getAttributeValue(properties, "value");
								if (skipValue != null)
								{
									skipTests = skipValue;
									break;
								}
							}
						}
					}
				}
				else
				{
					// Probably some namespace stuff
					discoverChildTests(child, parentCategories.ToList());
				}
			}

			// Runs at the end of every recursive call and counts tests across everything
			// discovered so far, so the error can be logged at several levels. Reasons equal to
			// Has no TestFixtures or starting with No are not treated as errors.
			if (_discoveredTestsByName.Count == 0 && skipTests != null && skipTests != "Has no TestFixtures" && !skipTests.StartsWith("No "))
			{
				_discoveryError = "NUnit failed to discover the tests in this assembly: " + skipTests;
				ServiceLocator.Get<nCrunch.TestExecution.ITestErrorLogger>().LogException(new UserException(_discoveryError));
			}
			else
				Logger.LogLine("Discovered a total of " + _discoveredTestsByName.Count + " tests");
		}

		/// <summary>
		/// Climbs from the case's parent until it reaches an element that has a classname attribute
		/// and whose type is not ParameterizedMethod, GenericMethod or Theory. For example, a case
		/// under a ParameterizedMethod suite under a TestFixture resolves to the TestFixture.
		/// </summary>
		private XElement resolveFixture(XElement testCaseElement)
		{
			var testContainer = testCaseElement.Parent;
			var classNameElement = tryGetAttributeValue(testContainer, "type");
			if ((tryGetAttributeValue(testContainer, "classname") == null) || (classNameElement == "ParameterizedMethod") || (classNameElement == "GenericMethod") || (classNameElement == "Theory"))
				return resolveFixture(testContainer);

			return testContainer;
		}

		/// <summary>
		/// IsSet is true only for a present, non-empty Timeout property. A value that fails to
		/// parse, such as abc, yields IsSet true with 0 milliseconds.
		/// </summary>
		private Timeout resolveTimeout(XElement testElement)
		{
			var timeout = fetchProperty(testElement, "Timeout");
			return new Timeout { IsSet = timeout != null, InMilliseconds = int.TryParse(timeout, out var result) ? result : 0 };
		}

		private void resolveCategories(IList<string> categories, XElement testElement)
		{
			foreach (var properties in testElement.Elements("properties").Elements())
			{
				if (getAttributeValue(properties, "name") == "Category")
					categories.Add(getAttributeValue(properties, "value"));
			}
		}

		private string resolveDescription(XElement testElement)
		{
			return fetchProperty(testElement, "Description");
		}

		/// <summary>
		/// Only the first property with the given name counts. If its value is empty, null is
		/// returned even when a later property of that name has a value.
		/// </summary>
		private string fetchProperty(XElement testElement, string propertyName)
		{
			foreach (var properties in testElement.Elements("properties").Elements())
			{
				if (getAttributeValue(properties, "name") == propertyName)
				{
					var description = getAttributeValue(properties, "value");
					return description.IsEmptyOrNull() ? null : description;
				}
			}
			return null;
		}

		private MethodBase resolvePhysicalMethod(string className, string methodName)
		{
			var physicalImplementingClass = _testAssembly.GetType(className);

			if (physicalImplementingClass == null)
				throw new Exception("Unable to resolve underlying type for NUnit fixture: " + className);

			return physicalImplementingClass.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).First(m => m.Name == methodName);
		}

		/// <summary>
		/// First throws when the attribute is missing. tryGetAttributeValue is the variant that
		/// returns null instead.
		/// </summary>
		private string getAttributeValue(XElement element, string valueName)
		{
			return element.Attributes().First(a => a.Name == valueName).Value;
		}

		private string tryGetAttributeValue(XElement element, string valueName)
		{
			return element.Attributes().FirstOrDefault(a => a.Name == valueName)?.Value;
		}

		private void getTestCaseElements(List<XElement> allTestCaseElements, XElement parentElement)
		{
			foreach (var element in parentElement.Elements())
			{
				if (element.Name == "test-case")
					allTestCaseElements.Add(element);

				getTestCaseElements(allTestCaseElements, element);
			}
		}

		public string GetCallbackResult()
		{
			return null;
		}

		/// <summary>
		/// Throws any stored discovery error before doing anything else. When testCaseCount is
		/// given, every test is tagged with it as NUnitSuiteTestCaseCount.
		/// </summary>
		public FrameworkTestSearchResult GetFrameworkTestSearchResult(int? testCaseCount)
		{
			if (_discoveryError != null)
				throw new UserException(_discoveryError);

			var duplicateTestNames = new List<string>();
			var testCaseCountText = testCaseCount?.ToString();

			// Iterates a snapshot because duplicate entries are removed and re-added under new
			// keys inside the loop.
			foreach (var nameToTestsList in _discoveredTestsByName.ToArray())
			{
				if (testCaseCount != null)
				{
					foreach (var discoveredTest in nameToTestsList.Value)
						discoveredTest.FrameworkTest.FrameworkMetadata["NUnitSuiteTestCaseCount"] = testCaseCountText;
				}

				if (nameToTestsList.Value.Count > 1)
				{
					_discoveredTestsByName.RemoveAll(nameToTestsList.Key);

					foreach (var test in nameToTestsList.Value)
					{
						// The alternate name prefixes the test name with the method name. For
						// example, two tests named Case from methods A and B become A:Case and
						// B:Case.
						var alternateTestName = _testNameFactory.CreateTestName(test.FrameworkTest.TestName.FixtureNameWithParameters, test.MethodName + ":" + test.FrameworkTest.TestName.TestNameWithParameters);
						// Still colliding means the same method and test name. The later test is
						// dropped and its NUnitId is appended to the kept one's, e.g. id1,id2.
						if (_discoveredTestsByName.ContainsKey(alternateTestName))
						{
							Logger.LogLine("NUnit test {0} has already been reported and is a duplicate of another test", test.FrameworkTest.TestName);
							duplicateTestNames.Add(test.FrameworkTest.TestName.ToString());
							var existingMethod = _discoveredTestsByName.Get(alternateTestName).First();
							var ids = existingMethod.FrameworkTest.FrameworkMetadata["NUnitId"];
							ids = ids + "," + test.FrameworkTest.FrameworkMetadata["NUnitId"];
							existingMethod.FrameworkTest.FrameworkMetadata["NUnitId"] = ids;
						}
						else
						{
							test.FrameworkTest.TestName = alternateTestName;
							_discoveredTestsByName.Add(alternateTestName, test);
						}
					}
				}
			}

			_searchResult.FrameworkTests.Clear();
			foreach (var pair in _discoveredTestsByName)
				_searchResult.FrameworkTests.Add(pair.Value.Single().FrameworkTest);

			// The warning lists the dropped names one per line. With none, the warning id is
			// marked as removed instead.
			if (duplicateTestNames.Count > 0)
			{
				_searchResult.WarningsWithHintText.Add(
					new WarningWithHintText(NUnitTestsWithSameName.Id, duplicateTestNames.JoinAsStrings("\r\n")));
			}
			else
				_searchResult.RemovedWarnings.Add(NUnitTestsWithSameName.Id);

			return _searchResult;
		}
	}
}
