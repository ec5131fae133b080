using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSTest.Integration
{
	/// <summary>
	/// Discovers MSTest tests in the test assembly loaded into the test process, reading attributes
	/// through runtime reflection. Data rows and other test data sources are resolved here, so each
	/// of their cases is reported as a test of its own.
	/// </summary>
	public class MSTestDynamicDiscoverer : ITestFrameworkDiscoverer
	{
		protected static readonly object[] _noParameters = new object[0];

		protected List<WarningWithHintText> _warnings;
		protected MSTestNames _names;
		private readonly IMSTestResolvedTestEncoder _encoder = new MSTestDynamicTestEncoder();
		private DiscoveredTestAssembly _discoveredAssembly;

		public FrameworkTestSearchResult FindFrameworkTestsInAssembly(ReflectedAssembly assembly, FilePath assemblyFilePath, IList<FilePath> referencedAssemblyFilePaths, IList<FilePath> originalReferencedAssemblyFilePaths, ComponentUniqueName testComponentUniqueName, PlatformType platformType, DynamicProxy[] dynamicProxies)
		{
			var result = new FrameworkTestSearchResult();
			// Warnings are collected per search, since category resolution adds to them.
			_warnings = new List<WarningWithHintText>();
			_names = MSTestNames.GetNamesUsingReferencedAssemblies(referencedAssemblyFilePaths);
			_discoveredAssembly = new DiscoveredTestAssembly(assembly);
			var testNameFactory = new TestName.Factory(testComponentUniqueName);

			PerfTracker.TryTrackActivity("Identify tests", () =>
			{
				foreach (var fixture in assembly.GetFlattenedTypes().Where(canBeTestFixture))
				{
					foreach (var method in fixture.GetMethodsWithNonRepeatingInheritance(isTestMethod))
					{
						if (method.ParameterCount == 0)
							result.FrameworkTests.Add(createTest(method, fixture, _noParameters, testNameFactory, null, null, null));
						else
							createDynamicDataSourceTests(result.FrameworkTests, new MSTestDataRowParameterSupplier(), method, fixture, testNameFactory);
					}
				}
			});

			result.WarningsWithHintText.AddRange(_warnings);
			return result;
		}

		/// <summary>
		/// Each case the data attributes yield becomes a test carrying its parameters; a method with
		/// no cases gives no tests. When a source fails, one test is reported that resolves the data
		/// again when it runs, and so reports the failure.
		/// </summary>
		protected virtual void createDynamicDataSourceTests(List<FrameworkTest> frameworkTests, IMSTestParameterSupplier parameterSupplier, ReflectedMethod method, ReflectedType fixture, TestName.Factory testNameFactory)
		{
			var testCases = parameterSupplier.GetParameters(fixture, method, _names)?.ToList();
			if (testCases == null || testCases.Any(c => c.ErrorMessage != null))
			{
				frameworkTests.Add(createTest(method, fixture, _noParameters, testNameFactory, null, parameterSupplier, null));
				return;
			}

			foreach (var testCase in testCases)
				frameworkTests.Add(createTest(method, fixture, testCase.Parameters, testNameFactory, testCase.DisplayName, null, null));
		}

		protected FrameworkTest createTest(ReflectedMethod method, ReflectedType fixture, object[] parameters, TestName.Factory testNameFactory, string displayName, IMSTestParameterSupplier parameterSupplier, string notation)
		{
			var resolvedTest = new MSTestResolvedTest(method.Name, fixture.FullName, method.DeclaringType.FullName, ((MethodBase)method.UnderlyingMethod).MetadataToken, parameters)
			{
				DataSupplier = parameterSupplier,
				Notation = notation
			};

			var test = new FrameworkTest
			{
				TestName = resolvedTest.CreateTestName(testNameFactory, _encoder),
				Categories = resolveCategories(method),
				// A data row's display name comes first, then the description, then a generated name.
				ShortDisplayName = displayName ?? ResolveDescription(method) ?? resolvedTest.CreateDisplayName(),
				ClassMethod = method.GetClassMethodSignature(fixture),
				ApplicableMember = new DiscoveredTestMember(method, method.GetTransientIdentifier(), fixture, _discoveredAssembly)
			};
			// The encoded test lets the runtime environment find the method and its parameters again.
			test.FrameworkMetadata[MSTestFrameworkRuntimeEnvironment.TestIdMetadataKey] = resolvedTest.Encode(_encoder);

			LoggingHelper.LogDetailedLine("Found MSTest test: " + test.TestName);
			return test;
		}

		/// <summary>
		/// TestProperty values come first, then the categories of the method and its class, then
		/// those of the assembly; duplicates are kept.
		/// </summary>
		private string[] resolveCategories(ReflectedMethod method)
		{
			var categoryAttributeBases = new[] { _names.TestCategoryBase };

			return method.GetValuesFromNamedAttributes(new[] { _names.TestProperty }, GetCategoryValueFromTestProperty)
				.Concat(method.GetValuesFromNamedAttributes(categoryAttributeBases, GetCategoryValue))
				.Concat(method.Assembly.GetValuesFromNamedAttributes(categoryAttributeBases, GetCategoryValue))
				.ToArray();
		}

		protected virtual IEnumerable<string> GetCategoryValue(ReflectedAttribute attribute)
		{
			return ((IList<string>)attribute.GetPropertyValue("TestCategories")).ToArray();
		}

		protected virtual IEnumerable<string> GetCategoryValueFromTestProperty(ReflectedAttribute attribute)
		{
			return MapCategoryValue((string)attribute.GetPropertyValue("Name"), (string)attribute.GetPropertyValue("Value"));
		}

		protected virtual string ResolveDescription(ReflectedMethod method)
		{
			var attribute = method.AttributesWithoutInheritance.FirstOrDefault(a => a.AttributeType.FullName == _names.Description);
			return (string)attribute?.GetPropertyValue("Description");
		}

		/// <summary>
		/// A null name or value gives no category. A name of "Category" in any case gives the bare
		/// value; any other name gives "name=value", e.g. ("Owner", "Sam") gives "Owner=Sam".
		/// </summary>
		public static string[] MapCategoryValue(string name, string value)
		{
			if (name == null || value == null)
				return new string[0];

			if (name.CompareCaseInsensitive("Category"))
				return new[] { value };

			return new[] { name + "=" + value };
		}

		/// <summary>
		/// Only the class's own attributes count, and an Ignore on the class hides all its tests.
		/// </summary>
		private bool canBeTestFixture(ReflectedType type)
		{
			return !type.IsAbstract &&
				   type.HasAttributeWithTypeNameWithoutInheritance(_names.TestClass) &&
				   !type.HasAttributeWithTypeNameWithoutInheritance(_names.Ignore);
		}

		private bool isTestMethod(ReflectedMethod method)
		{
			return !method.IsAbstract &&
				   (method.ImplementsAttributeWithoutInheritance(_names.TestMethod) || method.ImplementsAttributeWithoutInheritance(_names.DataTestMethod)) &&
				   !method.ImplementsAttributeWithoutInheritance(_names.Ignore);
		}
	}
}
