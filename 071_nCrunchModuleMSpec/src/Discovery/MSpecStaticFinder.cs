/*
 * Reads tag values from a Cecil attribute's constructor arguments, flattening array arguments so
 * each element becomes its own tag, in argument order.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Compiler.CecilReflection;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Reflection;
using Mono.Cecil;

namespace nCrunch.Module.MSpec.Discovery
{
    public class MSpecStaticFinder : MSpecFinder
    {
        protected override string[] ResolveTagValues(ReflectedAttribute attribute)
        {
            // The attribute must be a CecilAttribute for this to work.
            CustomAttributeArgument[] argAll = (attribute as CecilAttribute).ConstructorParameters;
            List<string> values = new List<string>();
            foreach (CustomAttributeArgument argRow in argAll)
            {
                // Example: the arguments "a" and ["b","c"] give {"a","b","c"}. A non-string value
                // fails its cast with InvalidCastException.
                if (argRow.Value is CustomAttributeArgument[])
                {
                    values.AddRange(((CustomAttributeArgument[])argRow.Value).Select(c => (string)c.Value));
                }
                else
                {
                    values.Add((string)argRow.Value);
                }
            }

            return values.ToArray();
        }
    }
}
