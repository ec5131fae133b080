// Part of the nunit.core stand-in (see Tests.cs): builds the test tree of a TestPackage from the NUnit 2 attributes
// of its assemblies, read by their full names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace NUnit.Core
{
	internal class TestSuiteBuilder
	{
		private const string _framework = "NUnit.Framework.";
		public const string TestFixtureAttribute = _framework + "TestFixtureAttribute";
		public const string TestAttribute = _framework + "TestAttribute";
		public const string TestCaseAttribute = _framework + "TestCaseAttribute";
		public const string CategoryAttribute = _framework + "CategoryAttribute";
		public const string ExplicitAttribute = _framework + "ExplicitAttribute";
		public const string IgnoreAttribute = _framework + "IgnoreAttribute";
		public const string DescriptionAttribute = _framework + "DescriptionAttribute";
		public const string SetUpAttribute = _framework + "SetUpAttribute";
		public const string TearDownAttribute = _framework + "TearDownAttribute";
		public const string TestFixtureSetUpAttribute = _framework + "TestFixtureSetUpAttribute";
		public const string TestFixtureTearDownAttribute = _framework + "TestFixtureTearDownAttribute";
		public const string SetUpFixtureAttribute = _framework + "SetUpFixtureAttribute";

		private int _nextId = 1;
		private readonly Dictionary<string, TestSuite> _namespaceSuites = new Dictionary<string, TestSuite>();

		/// <summary>
		/// One assembly gives its assembly suite as the root; several are gathered under a suite named after the package.
		/// </summary>
		public Test Build(TestPackage package)
		{
			var namespaceSuites = package.GetSetting("AutoNamespaceSuites", true);
			var assemblySuites = package.Assemblies.Select(a => buildAssemblySuite(a, namespaceSuites)).ToList();
			if (assemblySuites.Count == 1)
				return assemblySuites[0];

			var root = new TestSuite(package.Name, package.Name, "Project", _nextId++);
			assemblySuites.ForEach(root.Add);
			return root;
		}

		private TestSuite buildAssemblySuite(string assemblyPath, bool namespaceSuites)
		{
			var assembly = Assembly.LoadFrom(assemblyPath);
			var assemblySuite = new TestSuite(assemblyPath, Path.GetFileName(assemblyPath), "Assembly", _nextId++);
			_namespaceSuites.Clear();
			_namespaceSuites[string.Empty] = assemblySuite;

			// Abstract and open generic classes are skipped, so a generic fixture, which NUnit 2.5
			// and later build from the type arguments given in its TestFixture attributes, gives
			// no suite here.
			var types = assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters).OrderBy(t => t.FullName, StringComparer.Ordinal).ToArray();

			// Set-up fixtures first, so that the fixtures of their namespaces go under them.
			foreach (var type in types.Where(t => hasAttribute(t, SetUpFixtureAttribute)))
			{
				var parent = namespaceSuites ? getNamespaceSuite(type.Namespace ?? string.Empty) : assemblySuite;
				var setUpFixture = new SetUpFixture(type, _nextId++);
				parent.Add(setUpFixture);
				if (namespaceSuites)
					_namespaceSuites[type.Namespace ?? string.Empty] = setUpFixture;
			}

			foreach (var type in types.Where(t => !hasAttribute(t, SetUpFixtureAttribute)))
			{
				var fixture = buildFixture(type);
				if (fixture != null)
					(namespaceSuites ? getNamespaceSuite(type.Namespace ?? string.Empty) : assemblySuite).Add(fixture);
			}

			return assemblySuite;
		}

		/// <summary>
		/// Namespace A.B gives suite A (full name A) holding suite B (full name A.B).
		/// </summary>
		private TestSuite getNamespaceSuite(string ns)
		{
			TestSuite suite;
			if (_namespaceSuites.TryGetValue(ns, out suite))
				return suite;

			var lastDot = ns.LastIndexOf('.');
			var parent = getNamespaceSuite(lastDot < 0 ? string.Empty : ns.Substring(0, lastDot));
			suite = new TestSuite(ns, ns.Substring(lastDot + 1), "Namespace", _nextId++);
			parent.Add(suite);
			_namespaceSuites[ns] = suite;
			return suite;
		}

		private Test buildFixture(Type type)
		{
			var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
				.Where(m => hasAttribute(m, TestAttribute) || hasAttribute(m, TestCaseAttribute))
				.OrderBy(m => m.Name, StringComparer.Ordinal).ToArray();

			if (methods.Length == 0 && !hasAttribute(type, TestFixtureAttribute))
				return null;

			var fixture = new NUnitTestFixture(type, _nextId++);
			applyAttributes(fixture, type.GetCustomAttributes(true));
			// Only a parameterless constructor counts here, so a fixture that needs arguments is
			// marked not runnable; NUnit 2.5 and later instead pass the TestFixture arguments to a
			// matching constructor.
			if (type.GetConstructor(Type.EmptyTypes) == null)
			{
				fixture.RunState = RunState.NotRunnable;
				fixture.IgnoreReason = "No suitable constructor was found";
			}

			foreach (var method in methods)
			{
				// A test inherited from a base class is named after that class: Base.Method.
				var name = method.DeclaringType == type ? method.Name : method.DeclaringType.Name + "." + method.Name;
				var fullName = fixture.TestName.FullName + "." + name;
				var testCases = method.GetCustomAttributes(true).Where(a => a.GetType().FullName == TestCaseAttribute).ToArray();

				if (testCases.Length == 0)
				{
					var test = new TestMethod(fullName, name, type, method, null, _nextId++);
					applyAttributes(test, method.GetCustomAttributes(true));
					fixture.Add(test);
					continue;
				}

				var suite = new ParameterizedMethodSuite(fullName, name, type, _nextId++);
				applyAttributes(suite, method.GetCustomAttributes(true).Where(a => a.GetType().FullName != TestCaseAttribute));
				fixture.Add(suite);

				foreach (var testCase in testCases)
				{
					var arguments = (object[])getValue(testCase, "Arguments") ?? new object[0];
					var caseName = name + "(" + string.Join(",", arguments.Select(formatArgument)) + ")";
					var test = new TestMethod(fixture.TestName.FullName + "." + caseName, caseName, type, method, arguments, _nextId++);
					applyAttributes(test, new[] { testCase });
					suite.Add(test);
				}
			}

			return fixture;
		}

		/// <summary>
		/// Category, Ignore, Explicit and Description, whether given as attributes of their own or as properties of
		/// TestFixture, Test and TestCase.
		/// </summary>
		private static void applyAttributes(Test test, IEnumerable<object> attributes)
		{
			foreach (var attribute in attributes)
			{
				switch (attribute.GetType().FullName)
				{
					case CategoryAttribute:
						test.Categories.Add(getValue(attribute, "Name"));
						break;
					case IgnoreAttribute:
						test.RunState = RunState.Ignored;
						test.IgnoreReason = (string)getValue(attribute, "Reason");
						break;
					case ExplicitAttribute:
						if (test.RunState == RunState.Runnable)
							test.RunState = RunState.Explicit;
						break;
					case DescriptionAttribute:
						test.Description = (string)getValue(attribute, "Description");
						break;
					case TestFixtureAttribute:
					case TestAttribute:
					case TestCaseAttribute:
						var categories = getValue(attribute, "Category") as string;
						if (categories != null)
							foreach (var category in categories.Split(','))
								test.Categories.Add(category);
						test.Description = (string)getValue(attribute, "Description") ?? test.Description;
						if (true.Equals(getValue(attribute, "Explicit")) && test.RunState == RunState.Runnable)
							test.RunState = RunState.Explicit;
						if (getValue(attribute, "Ignore") is string)
						{
							test.RunState = RunState.Ignored;
							test.IgnoreReason = (string)getValue(attribute, "Ignore");
						}
						break;
				}
			}
		}

		private static object getValue(object attribute, string propertyName)
		{
			var property = attribute.GetType().GetProperty(propertyName);
			return property == null ? null : property.GetValue(attribute, null);
		}

		private static string formatArgument(object argument)
		{
			if (argument == null)
				return "null";
			if (argument is string)
				return "\"" + argument + "\"";
			return Convert.ToString(argument, CultureInfo.InvariantCulture);
		}

		private static bool hasAttribute(MemberInfo member, string attributeName)
		{
			return member.GetCustomAttributes(true).Any(a => a.GetType().FullName == attributeName);
		}

		/// <summary>
		/// Set-up and tear-down methods of the type and its bases, base classes first.
		/// </summary>
		public static IEnumerable<MethodInfo> GetMethodsWithAttribute(Type type, string attributeName)
		{
			var hierarchy = new List<Type>();
			for (var current = type; current != null && current != typeof(object); current = current.BaseType)
				hierarchy.Insert(0, current);

			return hierarchy.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
				.Where(m => hasAttribute(m, attributeName));
		}
	}
}
