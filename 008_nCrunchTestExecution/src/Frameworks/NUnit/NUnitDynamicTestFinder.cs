/*
 * Discovers NUnit tests at run time by building a suite from a test package and walking it
 * recursively. Each runnable leaf becomes a FrameworkTest with an ID tied to its enclosing
 * fixture, its fixture type name, its method name and the categories gathered up its ancestor
 * chain. Each test is marked as using raw identifiers, and TestsToRunAreUsingNUnitIdentifiers
 * reads that mark back from the first pending test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using NUnit.Core;

namespace nCrunch.TestExecution.Frameworks.NUnit
{
	public partial class NUnitDynamicTestFinder
	{
		public static bool TestsToRunAreUsingNUnitIdentifiers(IList<PendingTest> testsToRun)
		{
			// Only the first pending test is checked, so the list must not be empty, because First
			// throws on an empty list.
			return testsToRun.First().FrameworkMetadata.TryGet(MetadataKeyUsesRawIdentifiers) == true.ToString();
		}

		public void FindFrameworkTestsUsingRuntimeInvoke(TestPackage package, ILogger logger, List<FrameworkTest> tests)
		{
			var builder = new TestSuiteBuilder();
			var suite = builder.Build(package);
			foreach (Test fixture in suite.Tests)
			{
				if (fixture.RunState == RunState.Runnable)
					FindTestsFromFixtureOrSuite(fixture, logger, tests);
			}
		}

		private void FindTestsFromFixtureOrSuite(Test fixtureOrSuite, ILogger logger, List<FrameworkTest> tests)
		{
			if (fixtureOrSuite.IsSuite && fixtureOrSuite.Tests != null)
			{
				foreach (Test child in fixtureOrSuite.Tests)
				{
					// Children are entered only while the containing suite is runnable, and each
					// child's own run state is checked on the next call.
					if (fixtureOrSuite.RunState == RunState.Runnable)
						FindTestsFromFixtureOrSuite(child, logger, tests);
				}
			}
			else if (fixtureOrSuite.RunState == RunState.Runnable)
			{
				logger.LogLine("Found test: {0} {1}", fixtureOrSuite.TestName.FullName, fixtureOrSuite.TestName.TestID);

				var test = new FrameworkTest
				{
					TestId = FindTestIdForTest(fixtureOrSuite, logger),
					FixtureTypeName = GetFullName(fixtureOrSuite.FixtureType.FullName),
					MethodName = ((TestMethod)fixtureOrSuite).Method.Name,
					Categories = FindAllTestCategories(fixtureOrSuite)
				};

				test.FrameworkMetadata[MetadataKeyUsesRawIdentifiers] = true.ToString();
				test.FrameworkMetadata[MetadataKeyFullTestName] = fixtureOrSuite.TestName.FullName;
				test.FrameworkMetadata[MetadataKeyDescription] = fixtureOrSuite.Description;
				tests.Add(test);
			}
		}

		private string[] FindAllTestCategories(Test test)
		{
			var allCategories = new List<string>(test.Categories.Cast<string>());

			test = test.Parent;
			while (test != null)
			{
				allCategories.AddRange(test.Categories.Cast<string>());
				test = test.Parent;
			}
			
			// The test's own categories come first, then each ancestor's; duplicates differing
			// only in letter case are dropped.
			return allCategories.Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray();
		}

		private string GetFullName(string fixtureType)
		{
			// A parameterised name such as "Ns.Fixture(1,2)" becomes "Ns.Fixture"; a name with no
			// bracket, or starting with one, is returned unchanged.
			var indexOfMethodNameEquivalent = fixtureType.IndexOf("(");
			if (indexOfMethodNameEquivalent <= 0)
				return fixtureType;

			return fixtureType.Substring(0, indexOfMethodNameEquivalent);
		}

		private TestId FindTestIdForTest(Test test, ILogger logger)
		{
			var fixtureTest = FindFixtureTestForTest(test);
			if (IsCustomTest(test))
			{
				var fixtureName = ((TestMethod)test).Method.DeclaringType.Name;
				// For example, declaring type Base and test name "Base.Check" give "Check", then
				// the ID name "Base.Check"; row tests use their name whole, still prefixed with
				// the type name.
				var testName = IsRowTest(test) ? test.TestName.Name : test.TestName.Name.Substring(fixtureName.Length + 1, test.TestName.Name.Length - fixtureName.Length - 1);
				var customTestId = new TestId(fixtureTest.TestName.FullName, string.Format("{0}.{1}", fixtureName, testName));
				logger.LogLine("\tRow test ID = " + customTestId);
				return customTestId;
			}

			return new TestId(fixtureTest.TestName.FullName, test.TestName.Name);
		}

		/// <summary>
		/// Looks first for the nearest NUnitTestFixture ancestor, then for the nearest ancestor
		/// whose class name equals the fixture type name, and throws if neither exists.
		/// </summary>
		private Test FindFixtureTestForTest(Test test)
		{
			var parent = test;
			while (parent != null)
			{
				parent = parent.Parent;

				if (parent is NUnitTestFixture)
					return parent;
			}

			parent = test;
			while (parent != null)
			{
				parent = parent.Parent;

				if ((parent != null) && (parent.ClassName == test.FixtureType.FullName))
					return parent;
			}

			throw new Exception("Could not find the test management fixture for test " + test.TestName.FullName);
		}

		private bool IsRowTest(Test test)
		{
			return test.Parent.TestType == "ParameterizedTest";
		}

		private bool IsCustomTest(Test test)
		{
			var method = test as TestMethod;
			if (method != null)
			{
				// A test counts as custom when its method is declared on a type other than the
				// fixture type, as with an inherited method.
				if ((method.Method != null) && (method.FixtureType.FullName != method.Method.DeclaringType.FullName))
					return true;
			}

			return false;
		}
	}
}
