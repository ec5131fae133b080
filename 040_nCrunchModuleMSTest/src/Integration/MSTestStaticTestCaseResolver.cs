/*
 * Turns a test method's DataRow attributes into test cases using only their stored constructor and
 * named arguments, and converts Cecil argument wrappers into plain object arrays. Any other
 * data-source attribute makes the method unresolvable here.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using nCrunch.Common.Containers;
using nCrunch.Compiler.CecilReflection;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSTest.Integration
{
    public class MSTestStaticTestCaseResolver : IMSTestTestCaseResolver
    {
        private MSTestNames _names;

        public MSTestStaticTestCaseResolver(MSTestNames names)
        {
            _names = names;
        }

        public IList<MSTestTestCase> ResolveTestCasesFromTestMethod(ReflectedMethod method)
        {
            var testCases = new List<MSTestTestCase>();
            foreach (var attribute in method.AttributesWithoutInheritance)
            {
                // DataRow is tested first, so an attribute derived from DataRow counts as a row.
                // Any other ITestDataSource attribute returns null at once and discards rows
                // already gathered.
                if (attribute.IsOfTypeNameOrDescendedFromTypeName(_names.DataRow))
                    testCases.Add(new MSTestTestCase(resolveDataRowParameters(attribute), resolveDataRowDisplayName(attribute)));
                else if(attribute.AttributeType.ImplementsTypeOrInterface(_names.ITestDataSource))
                    return null;
            }
            return testCases;
        }

        private string resolveDataRowDisplayName(ReflectedAttribute dataRowAttribute)
        {
            var parameters = ((CecilAttribute) dataRowAttribute).GetNamedAttributeParameters();            
            return (string) parameters.TryGet("DisplayName");
        }

        private object[] resolveDataRowParameters(ReflectedAttribute dataRowAttribute)
        {
            // With two or more arguments, the first is a leading value and the second a packed
            // array of the rest, e.g. arguments 1 and {2, 3} yield [1, 2, 3]. A null second
            // argument adds one null.
            var parameters = ((CecilAttribute) dataRowAttribute).GetRawConstructorArguments().ToArray();
            if (parameters.Length == 0)
                return new object[0];
            if (parameters.Length == 1)
                return parameters.Select(a => a.Value).ToArray();

            var result = new List<object>();
            result.Add(resolveCecilArgument(parameters[0].Value));

            if (parameters[1].Value == null)
                result.Add(null);
            else
                result.AddRange(((IEnumerable<CustomAttributeArgument>) parameters[1].Value).Select(v => resolveCecilArgument(v.Value)));

            return result.ToArray();
        }

        private object resolveCecilArgument(object value)
        {
            // Nested argument arrays are unwrapped recursively into object arrays, so callers see
            // plain values.
            if (value is CustomAttributeArgument[])
                return ((CustomAttributeArgument[])value).Select(a => resolveCecilArgument(a.Value)).ToArray();
            return value;
        }
    }
}
