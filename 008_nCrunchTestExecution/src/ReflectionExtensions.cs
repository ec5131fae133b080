/*
 * Finds reflected types, members and parameterless methods in an assembly from test names, and
 * builds test names back from members. Method lookup first resolves the fixture type through
 * GetTypeFromTestName, which retries with the last '.' read as a nested-type separator.
 * GetTestName writes members declared on another type as 'ShortName.Member', the dotted form that
 * GetParameterlessMethodFromTestName splits on '.'.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using nCrunch.Common;
using nCrunch.Reflection;

namespace nCrunch.TestExecution
{
    public static class ReflectionExtensions
    {
        public static ReflectedType GetTypeFromTestName(this ReflectedAssembly assembly, TestName testName)
        {
            var type = assembly.GetTypeByFullName(testName.FixtureTypeNameWithoutParameters);
            if (type != null)
                return type;

     
            // test fixtures in nested types may be named with '.' instead of the nested token
            // So, we try again with the last separator treated as a nested type separator

            var lastIdentifierIndex = testName.FixtureTypeNameWithoutParameters.LastIndexOf('.');
            // A name with no '.' has no separator to reinterpret, so the first failed lookup is
            // final.
            if (lastIdentifierIndex < 0)
                return null;

            var fullTypeName = testName.FixtureTypeNameWithoutParameters;
            // For example, "Ns.Outer.Inner" becomes "Ns.Outer+Inner"; only the last separator is
            // changed, so deeper nesting is not found.
            fullTypeName = fullTypeName.Substring(0, lastIdentifierIndex) + '+' +
                           fullTypeName.Substring(lastIdentifierIndex + 1, fullTypeName.Length - lastIdentifierIndex - 1);

            return assembly.GetTypeByFullName(fullTypeName);
        }

        public static ReflectedMember GetMemberFromTypeAndMemberName(this ReflectedAssembly assembly, string fullTypeName, string memberName)
        {
            var memberName1 = memberName;
            var type = assembly.GetTypeByFullName(fullTypeName);
            // Null when the type is unknown; with duplicate names across the inheritance chain,
            // the first one in enumeration order wins.
            return type?.GetMembersWithNonRepeatingInheritance().FirstOrDefault(x => x.Name == memberName1);
        }

        public static ReflectedMethod GetParameterlessMethodFromTestName(this ReflectedAssembly assembly, TestName testName)
        {
            var type = GetTypeFromTestName(assembly, testName);
            if (type == null)
                return null;

            // The dot test uses the name with parameters but the split below uses the name without
            // them.
            if (!testName.TestNameWithParameters.Contains("."))
                return type.Methods.FirstOrDefault(x => x.ParameterCount == 0 && x.Name == testName.TestNameWithoutParameters);

            var parts = testName.TestNameWithoutParameters.Split('.');
            var nestedType = parts.First();
            // Without '.' both parts are the whole name.
            var localFunction = parts.Last();

            // The first type in the inheritance chain whose short name matches decides the result,
            // even if it has no matching method.
            foreach (var candidate in type.GetInheritance())
            {
                if (candidate.ShortName == nestedType)
                    return candidate.Methods.FirstOrDefault(x => x.ParameterCount == 0 && x.Name == localFunction);
            }

            return null;
        }
        
        public static TestName GetTestName(this ReflectedMember member, ReflectedType typeInContext, TestName.Factory testNameFactory)
        {
            // Members declared on the context type itself keep their bare name; inherited ones get
            // the declaring type's short name as a prefix.
            if (typeInContext.FullName == member.DeclaringType.FullName)
                return testNameFactory.CreateTestName(typeInContext.FullName, member.Name);

            return testNameFactory.CreateTestName(typeInContext.FullName, member.DeclaringType.ShortName + '.' + member.Name);
        }
    }
}
