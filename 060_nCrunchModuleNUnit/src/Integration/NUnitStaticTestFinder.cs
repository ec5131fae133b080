/*
 * Reads an assembly's metadata, without running it, to collect its NUnit tests. Each flattened
 * type that is not abstract and carries no Ignore attribute is treated as a fixture. Each of its
 * methods is then checked for test attributes. For every test found, a FrameworkTest is appended
 * with its name, signature, merged categories, explicit flag and a member record. All member
 * records share one DiscoveredTestAssembly. Categories come from Category attributes and from the
 * Category named argument of TestFixture, TestCase and TestCaseSource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Common.TestName;
using nCrunch.Compiler.CecilReflection;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.NUnit.Integration
{
	public class NUnitStaticTestFinder
	{

		/// <summary>
		/// Adds to the caller's list without clearing it, so calling twice with the same list
		/// repeats entries.
		/// </summary>
		public void FindFrameworkTestsUsingMetadata(ReflectedAssembly assembly, List<FrameworkTest> tests, TestName.Factory testNameFactory)
		{
			// Created once so that every DiscoveredTestMember built below points at the same
			// assembly record.
			DiscoveredTestAssembly discoveredTestAssembly = new DiscoveredTestAssembly(assembly);
			foreach (var type in assembly.GetFlattenedTypes())
			{
				if (checkTestCanBeFixture(type))
				{
					foreach (var method in type.GetMethodsWithNonRepeatingInheritance())
					{
						if (checkMethodIsAutomatedTest(method))
						{
							TestName testName = method.GetTestName(type, testNameFactory);
							LoggingHelper.LogDetailedLine("Found NUnit test: " + testName);
							tests.Add(new FrameworkTest
							{
								TestName = testName,
								ClassMethod = method.GetClassMethodSignature(type),
                                Categories = resolveCategories(type,method),
                                IsExplicit = isExplicitTest(type,method), 
                                ApplicableMember = new DiscoveredTestMember(method,method.GetTransientIdentifier(),type,discoveredTestAssembly),
							});
						}
					}
				}
			}
		}

	    private bool isExplicitTest(ReflectedType testType, ReflectedMethod method)
	    {
	        // Explicit on either the fixture type or the method is enough; attributes inherited
	        // from base types are not checked.
	        return testType.HasAttributeWithTypeNameWithoutInheritance("NUnit.Framework.ExplicitAttribute") || method.ImplementsAttributeWithoutInheritance("NUnit.Framework.ExplicitAttribute");
	    }

	    private string[] resolveCategories(ReflectedType testType, ReflectedMethod method)
	    {
	        var categories = new List<string>(method.GetValuesFromNamedAttributes("NUnit.Framework.CategoryAttribute", getCategoryFromAttribute));
	        categories.AddRange(resolveCategoriesFromTestFixtureAttribute(testType));
	        categories.AddRange(resolveCategoriesFromTestCaseAttributes(method));
			
	        // For a method inherited from a base class, this also adds the fixture type's own
	        // Category attributes and the declaring class's TestFixture categories. Example: Base
	        // has [TestFixture(Category="slow")] and Derived has [Category("db")], so a Base
	        // method found on Derived also gets "slow" and "db".
	        if (testType != method.DeclaringType)
	        {
                categories.AddRange(testType.GetValuesFromNamedAttributes("NUnit.Framework.CategoryAttribute", getCategoryFromAttribute));
	            categories.AddRange(resolveCategoriesFromTestFixtureAttribute(method.DeclaringType));
	        }

	        // Removes repeats: "a,b" on the fixture plus [Category("a")] on the method gives "a"
	        // and "b" once each.
	        return categories.Distinct().ToArray();
	    }

	    private IEnumerable<string> resolveCategoriesFromTestCaseAttributes(ReflectedMethod method)
	    {
	        var testCaseAttributes=method.AttributesWithoutInheritance.Where(a => a.AttributeType.FullName == "NUnit.Framework.TestCaseAttribute" || a.AttributeType.FullName == "NUnit.Framework.TestCaseSourceAttribute");

	        var categories = new List<string>();
	        foreach (CecilAttribute testCase in testCaseAttributes)
	        {
	            categories.AddRange(extractCategoriesFromAttribute(testCase));
	        }

	        return categories;
	    }

	    private IEnumerable<string> resolveCategoriesFromTestFixtureAttribute(ReflectedType testType)
	    {
	        var testFixtureAttribute = testType.AttributesWithoutInheritance.FirstOrDefault(a => a.AttributeType.FullName == "NUnit.Framework.TestFixtureAttribute");

            if (testFixtureAttribute != null)
	            return extractCategoriesFromAttribute((CecilAttribute) testFixtureAttribute);

            // An empty array rather than null lets the caller call AddRange without a null check.
            return new string[0];
	    }

	    private string[] extractCategoriesFromAttribute(CecilAttribute cecilAttribute)
	    {
	        object categoryNames;
	        if (cecilAttribute.GetNamedAttributeParameters().TryGetValue("Category", out categoryNames))
	        {
	            if (categoryNames!=null)
	                return categoryNames.ToString().Split(',');
            }

	        return new string[0];
	    }

	    private IEnumerable<string> getCategoryFromAttribute(ReflectedAttribute attribute)
	    {
	        // Each constructor argument becomes one category through ToString.
	        return ((CecilAttribute) attribute).ConstructorParameters.Select(p => p.Value.ToString()).ToArray();
	    }

	    private static bool checkTestCanBeFixture(ReflectedType type)
		{
			// Abstract types are rejected, and so are types carrying Ignore or an attribute
			// derived from it.
			if (!type.IsAbstract)
			{
				foreach (var attribute in type.AttributesWithoutInheritance)
				{
					if (attribute.IsOfTypeNameOrDescendedFromTypeName("NUnit.Framework.IgnoreAttribute"))
					{
						return false;
					}
				}
				return true;
			}
			return false;
		}

		private static bool checkMethodIsAutomatedTest(ReflectedMethod method)
		{
			bool isTest = false;

			foreach (var attribute in method.AttributesWithoutInheritance)
			{
				if (attribute.IsOfTypeNameOrDescendedFromTypeName("NUnit.Framework.TestCaseAttribute"))
				{
					CecilAttribute cecilAttribute = (CecilAttribute) attribute;

					// A TestCase counts only if Explicit is not set to true. A method whose only
					// test cases are explicit is not reported here. Explicit's value is cast to
					// bool.
					if (cecilAttribute.GetNamedAttributeParameters().Any(p => p.Key == "Explicit" && (bool) p.Value) == false)
						isTest = true;

					continue;
				}
				else if (
                    attribute.IsOfTypeNameOrDescendedFromTypeName("NUnit.Framework.TestAttribute") ||
                    attribute.IsOfTypeNameOrDescendedFromTypeName("NUnit.Framework.TheoryAttribute") ||
                    attribute.IsOfTypeNameOrDescendedFromTypeName("NUnit.Framework.TestCaseSourceAttribute")
                    )
				{
					isTest = true;
					continue;
				}
				else if (attribute.IsOfTypeNameOrDescendedFromTypeName("NUnit.Framework.IgnoreAttribute"))
				{
					// Ignore overrides any test attribute seen earlier, and the break stops later
					// attributes from setting the flag again.
					isTest = false;
					break;
				}
			}

            return isTest;
        }
	}
}
