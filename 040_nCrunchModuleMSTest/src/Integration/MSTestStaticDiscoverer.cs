/*
 * Discovers MSTest tests from attribute metadata read through Cecil, not from loaded runtime
 * types, by overriding hooks of the dynamic discoverer it extends. Attribute values come only from
 * stored constructor arguments, so nothing is evaluated at run time. MSTestStaticTestCaseResolver
 * resolves data rows and MSTestStaticTestEncoder checks and hashes their parameters, while dynamic
 * data sources become one unsplit test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.Containers;
using nCrunch.Common.TestName;
using nCrunch.Compiler.CecilReflection;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using Mono.Cecil;

namespace nCrunch.Module.MSTest.Integration
{
    public class MSTestStaticDiscoverer : MSTestDynamicDiscoverer
    {
        protected override void createDynamicDataSourceTests(List<FrameworkTest> frameworkTests, IMSTestParameterSupplier parameterSupplier, ReflectedMethod method, ReflectedType fixture, Factory testNameFactory)
        {
            // Dynamic data cannot be enumerated without running code, so the method becomes one
            // test with no parameters, carrying a message that tells the user why its cases are
            // not listed.
            frameworkTests.Add(createTest(method, fixture, _noParameters, testNameFactory, null, parameterSupplier,
                "NCrunch: The test cases for this test cannot be reported individually by NCrunch because the Framework Utilisation Type for MSTest has been set to StaticAnalysis.  StaticAnalysis gives better performance for test case discovery under NCrunch, but it does not support reporting of individual test cases that have been dynamically created using a run-time environment." +
                "  To report these test cases individually, please change your Framework Utilisation Type for MSTest to 'DynamicAnalysis'."));
        }

        protected override MSTestDynamicDataParameterSupplier extractDynamicDataSourceFromMethodAttribute(ReflectedType declaringType, ReflectedAttribute reflectedAttribute)
        {
            // Two constructor forms are handled: (name, member type), which reads from the
            // declaring type, and (name, source type, member type); the member type is the last
            // argument in both.
            var args = reflectedAttribute.TryGetConstructorParameters().ToArray();
            var propertyName = (string)args[0];

            string sourceTypeName, assemblyName;
            var memberType = (int)(args.Length == 2 ? args[1] : args[2]);

            if (args.Length == 2)
            {
                sourceTypeName = declaringType.FullName;
                assemblyName = declaringType.Assembly.Name;
            }
            else
            {
                var sourceType = (TypeReference)args[1];
                sourceTypeName = sourceType.FullName;
                assemblyName = sourceType.DeclaringAssemblyName.Name;
            }

            // A member type of 0 is looked up by its getter method name, e.g. property 'Data'
            // gives 'get_Data'; any other value keeps the name unchanged.
            var symbolName = (memberType == 0 ? "get_" : "") + propertyName;
            return new MSTestDynamicDataParameterSupplier(assemblyName, sourceTypeName, symbolName);
        }

        protected override IMSTestResolvedTestEncoder GetEncoder()
        {
            return new MSTestStaticTestEncoder();
        }

        protected override IMSTestTestCaseResolver GetParameterResolver(MSTestNames names)
        {
            return new MSTestStaticTestCaseResolver(names);
        }

        protected override IEnumerable<string> GetCategoryValue(ReflectedAttribute attribute)
        {
            var cecilAttribute = (CecilAttribute) attribute;
            // With no constructor arguments there is no readable category, so a warning is
            // recorded and no category is returned.
            if (cecilAttribute.ConstructorParameters.Length == 0)
            {
                _warnings.Add(new WarningWithHintText(Warnings.MSTestCustomCategoryAttributesNotSupported.Id, null));
                return new string[0];
            }
            return new[] {(string) cecilAttribute.ConstructorParameters[0].Value};
        }

        protected override IEnumerable<string> GetCategoryValueFromTestProperty(ReflectedAttribute attribute)
        {
            var cecilAttribute = (CecilAttribute) attribute;
            // DescriptionAttribute supplies only a value, mapped under the fixed key
            // 'Description'; other attributes supply key then value as their first two arguments.
            if (cecilAttribute.AttributeType.ShortName == "DescriptionAttribute")
                return MapCategoryValue("Description", (string) cecilAttribute.ConstructorParameters[0].Value);
            return MapCategoryValue((string) cecilAttribute.ConstructorParameters[0].Value, (string) cecilAttribute.ConstructorParameters[1].Value);
        }

        protected override string ResolveDescription(ReflectedMethod method)
        {
            var attribute = method.AttributesWithoutInheritance.FirstOrDefault(a => a.AttributeType.FullName == _names.Description);
            if (attribute == null)
                return null;
            var cai = (CecilAttribute) attribute;
            // A description attribute without constructor arguments yields null, the same as
            // having none.
            return cai.ConstructorParameters.Length != 0 ? (string) cai.ConstructorParameters[0].Value : null;
        }
    }
}
