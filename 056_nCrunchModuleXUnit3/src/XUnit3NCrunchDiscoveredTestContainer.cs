/*
 * Converts xUnit v3 discovered test cases into NCrunch FrameworkTest records for one assembly.
 * Each case's class and method metadata tokens are resolved against the loaded assembly to the
 * physical type and method. These supply the method signature, the atomic-fixture flag and the
 * member reference. Traits become categories, and the xUnit serialization and unique ID are kept
 * in the test's metadata. Records accumulate in DiscoveredTests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common;
using nCrunch.Module.XUnit3.ReflectionWrapper;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;
using TestCaseDiscovered = nCrunch.Module.XUnit3.ReflectionWrapper.TestCaseDiscovered;

namespace nCrunch.Module.XUnit3
{
    public class XUnit3NCrunchDiscoveredTestContainer
    {
        private readonly Assembly _assembly;
        private readonly DiscoveredTestAssembly _testAssembly;
        private readonly ClrAssembly _wrappedAssembly;

        public XUnit3NCrunchDiscoveredTestContainer(ClrAssembly assembly)
        {
            DiscoveredTests = new List<FrameworkTest>();
            this._wrappedAssembly = assembly;
            this._assembly = assembly.UnderlyingAssembly;
            _testAssembly = new DiscoveredTestAssembly(assembly);
        }


        /// <summary>
        /// Filled only by StoreDiscoveredTest, in arrival order; duplicates are not filtered.
        /// </summary>
        public IList<FrameworkTest> DiscoveredTests { get; private set; }

        private class TypeMethod
        {
            public TypeMethod(Type type, MethodBase method)
            {
                Type = type;
                Method = method;
            }
            public Type Type { get; }
            public MethodBase Method { get; }
        }

        public void StoreDiscoveredTest(TestCaseDiscovered testCase, TestName testName)
        {
            string fixtureTypeName = testCase.TestClassName;

            // Both tokens are required because the type and the method are found by token; a
            // missing one throws to the caller.
            if (!testCase.TestClassMetadataToken.HasValue)
                throw new Exception($"TestCase {testCase.TestClassName}.{testCase.TestMethodName} was reported without a TestClassMetadataToken");
            if (!testCase.TestMethodMetadataToken.HasValue)
                throw new Exception($"TestCase {testCase.TestClassName}.{testCase.TestMethodName} was reported without a TestMethodMetadataToken");

            var resolvedMethod = resolvePhysicalMethodAndType(fixtureTypeName, testCase.TestClassMetadataToken.Value,
                testCase.TestMethodMetadataToken.Value);
            var method = new ClrMethod(_wrappedAssembly, resolvedMethod.Method);
            var test = new FrameworkTest
            {
                ClassMethod = ClassMethodSignature.CreateForMethod(fixtureTypeName, resolvedMethod.Method.Name, resolvedMethod.Method.GetParameters().Select(p => p.ParameterType.Name).ToArray()),
                FixtureIsAtomic = resolvedMethod.Type.GetCustomAttributes().Any(x => x.GetType().FullName == "Xunit.TestCaseOrdererAttribute" || x.GetType().FullName == "Xunit.TestMethodOrdererAttribute"),
                TestFrameworkName = "XUnit3",
                TestName = testName,
                Categories = convertTraitsToCategories(testCase.Traits),
                ApplicableMember = new DiscoveredTestMember(method, method.GetTransientIdentifier(), _wrappedAssembly.GetTypeByFullName(fixtureTypeName), _testAssembly),
                IsExplicit = testCase.Explicit
            };

            deriveDisplayName(test, testCase.TestCaseDisplayName);

            // Keeps xUnit's serialized case and its unique ID with the test under these keys.
            test.FrameworkMetadata["XUnit3Test"] = testCase.Serialization;
            test.FrameworkMetadata["XUnit3UniqueId"] = testCase.UniqueID;
            DiscoveredTests.Add(test);
        }

        private Type getTypeByMetadataToken(int metadataToken)
        {
            // Scans every type in the assembly; the first with the matching metadata token wins,
            // and null means none matched.
            foreach (var type in _assembly.GetTypes())
            {
                if (type.GetTypeInfo().MetadataToken == metadataToken)
                    return type;
            }

            return null;
        }

        private TypeMethod resolvePhysicalMethodAndType(string fixtureTypeName, int declaringClassMetadataToken,
            int declaringMethodMetadataToken)
        {
            // Falls back to lookup by full name when no type has the token.
            var type = getTypeByMetadataToken(declaringClassMetadataToken) ?? _assembly.GetType(fixtureTypeName);

            if (type == null)
                throw new Exception("Type '" + fixtureTypeName + "' could not be located with metadata token " + declaringClassMetadataToken);

            // Searches instance and static methods of any visibility, matching by metadata token;
            // no match throws.
            foreach (MethodInfo methodInfo in type.GetTypeInfo().GetMethods(
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (methodInfo.MetadataToken == declaringMethodMetadataToken)
                    return new TypeMethod(type, methodInfo);
            }

            throw new Exception("Method with token " + declaringMethodMetadataToken + " was not found in type " +
                                  fixtureTypeName);
        }
        
        private void deriveDisplayName(FrameworkTest test, string reportedDisplayName)
        {
            // Strips 'Namespace.Class.': for class 'Ns.C', 'Ns.C.M(x: 2)' becomes 'M(x: 2)'; other
            // names are kept unchanged.
            if (reportedDisplayName.StartsWith(test.ClassMethod.ClassNameWithNamespace + "."))
                reportedDisplayName = reportedDisplayName.Substring(test.ClassMethod.ClassNameWithNamespace.Length + 1);
            test.ShortDisplayName = reportedDisplayName;
        }

        private string[] convertTraitsToCategories(Dictionary<string, IReadOnlyCollection<string>> traits)
        {
            var categories = new List<string>();
            // A trait named Category, compared case-insensitively, adds its bare values, and other
            // traits add name=value, so Category=[Fast] and Area=[Io] give 'Fast' and 'Area=Io'.
            // Each value of a multi-valued trait gives its own entry.
            foreach (var traitName in traits.Keys)
            foreach (var traitValue in traits[traitName])
                if (traitName.CompareCaseInsensitive("Category"))
                    categories.Add(traitValue);
                else
                    categories.Add(traitName + "=" + traitValue);
            return categories.ToArray();
        }
    }
}
