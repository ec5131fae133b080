/*
 * Finds NUnit tests by reading the custom attributes on the types and methods of a CIL assembly.
 * It appends one FrameworkTest for each test method to the list the caller passes in. Each type is
 * first screened by checkTypeCanBeFixture. Then each of its methods, including inherited ones as
 * MethodsWithNonRepeatingInheritance returns them, is screened by checkMethodIsAutomatedTest. For
 * each method that passes, the test name, categories and explicit flag are built from the
 * attributes on the type and the method. The class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.StaticManipulation;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.NUnit.Integration
{
    public class NUnitCilTestFinder
    {
        public void FindFrameworkTestsUsingMetadata(CilAssembly assembly, List<FrameworkTest> tests, TestName.Factory testNameFactory)
        {
            foreach (var type in assembly.Types)
            {
                if (type.FullName.Contains("StaticFixtureWithoutTestFixtureAttribute"))
                    Console.Write("x");
                if (!checkTypeCanBeFixture(type))
                    continue;

                foreach (var method in type.MethodsWithNonRepeatingInheritance)
                {
                    if (!checkMethodIsAutomatedTest(method))
                        continue;

                    // When the method is declared in a base type, the name becomes
                    // "BaseName:Method" under the derived fixture. For example, method Foo
                    // declared in Base and found on Ns.Derived gives CreateTestName("Ns.Derived",
                    // "Base:Foo"). A method declared on the fixture itself gives just "Foo".
                    var methodOwner = method.ResolveDeclaringType();
                    var testName = methodOwner.GetId() == type.GetId()
                                       ? testNameFactory.CreateTestName(type.FullName, method.Name.ToString())
                                       : testNameFactory.CreateTestName(type.FullName, methodOwner.Name.ToString() + ":" + method.Name);
                    LoggingHelper.LogDetailedLine("Found NUnit test: " + testName);
                    tests.Add(
                        new FrameworkTest
                            {
                                TestName = testName,
                                ClassMethod = ClassMethodSignature.CreateForMethod(type.FullName, new TestExecution.Reflection.MethodSignature(method.Name.ToString(), nCrunch.Common.Empty<string>.Array)),
                                Categories = resolveCategories(type, method),
                                IsExplicit = isExplicitTest(type, method),
                                ApplicableMember = new DiscoveredCilTestMember(method, method.TransientIdentifier, type)
                            });
                }
            }
        }

        /// <summary>
        /// Only attributes placed directly on the type or on the method are checked, and the
        /// attribute type id must equal ExplicitAttributeId exactly. A subclass of the Explicit
        /// attribute, or one that is inherited, does not count here.
        /// </summary>
        private bool isExplicitTest(CilTypeDefinition testType, CilMethodDefinition method)
        {
            foreach (var attr in testType.CustomAttributes)
            {
                if (attr.GetAttributeTypeId() == NUnitAttributes.ExplicitAttributeId)
                    return true;
            }
            foreach (var attr in method.CustomAttributes)
            {
                if (attr.GetAttributeTypeId() == NUnitAttributes.ExplicitAttributeId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Method categories are added before type categories. Distinct then removes the duplicates
        /// that arise when the method and the fixture share a category, or when one category is
        /// added more than once. The first occurrence of each value is kept.
        /// </summary>
        private string[] resolveCategories(CilTypeDefinition testType, CilMethodDefinition method)
        {
            var categories = new List<string>();
            resolveCategoriesFromTestMethod(categories, method);
            resolveCategoriesFromTestType(categories, testType);

            return categories.Distinct().ToArray();
        }

        /// <summary>
        /// Categories can come from two places. TestCase and TestCaseSource carry them as a named
        /// Category argument. Any attribute that derives from CategoryAttribute, including
        /// inherited ones, carries them as constructor arguments.
        /// </summary>
        private void resolveCategoriesFromTestMethod(List<string> categories, CilMethodDefinition method)
        {
            foreach (var attribute in method.CustomAttributes)
            {
                var id = attribute.GetAttributeTypeId();
                if (id == NUnitAttributes.TestCaseAttributeId || id == NUnitAttributes.TestCaseSourceAttributeId)
                    resolveCategoriesFromOtherAttribute(categories, attribute);
            }

            foreach (var attribute in method.CustomAttributesWithInheritance)
                resolveCategoriesFromPossibleCategoryAttribute(categories, attribute);
        }

        private void resolveCategoriesFromTestType(List<string> categories, CilTypeDefinition testType)
        {
            foreach (var attribute in testType.CustomAttributes)
            {
                if (attribute.GetAttributeTypeId() == NUnitAttributes.TestFixtureAttributeId)
                    resolveCategoriesFromOtherAttribute(categories, attribute);
            }

            foreach (var attribute in testType.CustomAttributesWithInheritance)
                resolveCategoriesFromPossibleCategoryAttribute(categories, attribute);
        }

        private void resolveCategoriesFromPossibleCategoryAttribute(List<string> categories, CilCustomAttribute attribute)
        {
            // An attribute with no constructor arguments cannot supply a category name, so it is
            // skipped before its type is resolved.
            var value = attribute.GetValue();
            CilAttributeConstructorArgumentEnumerator arg;
            if (!(arg = value.ConstructorArguments.GetEnumerator()).MoveNext())
                return;

            var attributeType = attribute.ResolveAttributeType();
            // The attribute counts as a category when any type in its inheritance chain has
            // CategoryAttributeId. In that case all of its constructor arguments are added. A
            // string[] argument is flattened into separate entries, and any other value is added
            // through ToString.
            foreach (var baseType in attributeType.GetInheritance())
            {
                if (baseType.GetId() == NUnitAttributes.CategoryAttributeId)
                    foreach (var arg2 in value.ConstructorArguments)
                    {
                        var values = arg2.Value as string[];
                        if (values != null)
                            categories.AddRange(values);
                        else
                            categories.Add(arg2.Value.ToString());
                    }
            }
        }

        private void resolveCategoriesFromOtherAttribute(List<string> categories, CilCustomAttribute attribute)
        {
            foreach (var property in attribute.GetValue().NamedArguments)
            {
                if (property.Name.ToString() == "Category" &&
                    property.Argument.Value != null)
                {
                    // The value is split on commas and the parts are not trimmed. For example,
                    // Category="Fast,Db" gives "Fast" and "Db", while "Fast, Db" gives "Fast" and
                    // " Db".
                    categories.AddRange(property.Argument.Value.ToString().Split(','));
                }
            }
        }

        /// <summary>
        /// A type qualifies when it is not abstract, or when it is static. A static class is marked
        /// abstract in CIL, so the IsStatic check lets static fixtures through. Even then, the type
        /// is rejected if any of its attributes inherits from IgnoreAttribute.
        /// </summary>
        private static bool checkTypeCanBeFixture(CilTypeDefinition type)
        {
            if (!type.IsAbstract || type.IsStatic)
            {
                foreach (var attribute in type.CustomAttributes)
                    foreach (var baseType in attribute.ResolveAttributeType().GetInheritance())
                        if (baseType.GetId() == NUnitAttributes.IgnoreAttributeId)
                            return false;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Every attribute's inheritance chain is scanned. A match on Ignore returns false at once,
        /// even if a Test attribute was already seen. Test, TestCaseSource and Theory each mark the
        /// method as a test. A TestCase marks it only when its Explicit argument is not true. So a
        /// method with only [TestCase(1, Explicit=true)] is rejected, but adding a second,
        /// non-explicit TestCase makes the method a test.
        /// </summary>
        private static bool checkMethodIsAutomatedTest(CilMethodDefinition method)
        {
            var result = false;
            foreach (var attribute in method.CustomAttributes)
            {
                foreach (var baseType in attribute.ResolveAttributeType().GetInheritance())
                {
                    var baseTypeId = baseType.GetId();
                    if (baseTypeId == NUnitAttributes.IgnoreAttributeId)
                        return false;
                    else if (baseTypeId == NUnitAttributes.TestAttributeId || baseTypeId == NUnitAttributes.TestCaseSourceAttributeId || baseTypeId == NUnitAttributes.TheoryAttributeId)
                        result = true;
                    else if (baseTypeId == NUnitAttributes.TestCaseAttributeId)
                    {
                        var isExplicit = false;
                        foreach (var property in attribute.GetValue().NamedArguments)
                        {
                            // Only a named argument of Boolean type called "Explicit" with a true
                            // value makes this TestCase explicit. Any other named argument is
                            // ignored.
                            if (property.ArgumentType.SignatureType == Compiler.Cil.CecilCode.ElementType.Boolean)
                            {
                                if (property.Name.ToString() == "Explicit")
                                {
                                    if ((bool)property.Argument.Value)
                                    {
                                        isExplicit = true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (!isExplicit)
                            result = true;
                    }
                }
            }
            return result;
        }
    }
}
