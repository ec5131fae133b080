/*
 * Turns the constructor arguments of a statically analysed data-row attribute into a flat array of
 * test parameter values. The constructor handles three shapes: no arguments, a single argument,
 * and several arguments where a trailing array may be spread into separate values. A second pass
 * then replaces values that cannot be carried into a runtime domain and records ResolutionError
 * when it does so. Parameters and ResolutionError are set only in the constructor and are
 * read-only afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Types;

namespace nCrunch.Module.MSTest.Integration
{
    public class MSTestCilResolvedParameters
    {
        public MSTestCilResolvedParameters(CilCustomAttribute dataRowAttribute)
        {
            // The arguments are copied into a list so that the code below can count them and index
            // into them.
            var unresolvedArguments = new List<CilAttributeArgument>();

            foreach (var argument in dataRowAttribute.GetValue().ConstructorArguments)
            {
                unresolvedArguments.Add(argument);
            }

            List<object> parameters = new List<object>();

            if (unresolvedArguments.Count == 0)
            {
                // Every instance with no arguments shares this empty array, and ResolutionError
                // stays null.
                Parameters = _noParameters;
                return;
            }

            if (unresolvedArguments.Count == 1)
            {
                var constructor = dataRowAttribute.ResolveConstructor();
                var parameterType = constructor.Signature.Parameters.GetEnumerator().Current;
                // When the parameter type read from the resolved constructor is an array, the
                // argument value is either kept whole or spread out. A null value becomes one null
                // parameter.
                if (parameterType.IsArray)
                {
                    var singleUnresolvedArgument = unresolvedArguments[0].Value;
                    if (singleUnresolvedArgument == null)
                    {
                        parameters.Add(null);
                    }
                    else
                    {
                        // A string array stays one parameter. An object array is spread, so
                        // object[] {1, "a"} gives two parameters. Any other array type throws.
                        if (singleUnresolvedArgument is string[])
                        {
                            parameters.Add(singleUnresolvedArgument);
                        }
                        else
                        {
                            /* object[] */
                            if (singleUnresolvedArgument is object[])
                            {
                                var unresolvedArray = (object[]) singleUnresolvedArgument;
                                foreach (var arg in unresolvedArray)
                                {
                                    parameters.Add(arg);
                                }
                            }
                            else
                            {
                                /* exception - unrecognised array type here */
                                throw new UserException("Unsupported DataRowAttribute argument type.  NCrunch does not support this version of MSTest under StaticAnalysis.  Please report this problem and switch to DynamicAnalysis to use NCrunch with this assembly");
                            }
                        }
                    }
                }
                else
                {
                    parameters.Add(unresolvedArguments[0].Value);
                }
            }
            else
            {
                // A first value followed by an array is spread, so (1, object[] {2, 3}) gives 1,
                // 2, 3. A null array gives (1, null).
                if (unresolvedArguments.Count == 2 && unresolvedArguments[1].ArgumentType.IsArray)
                {
                    parameters.Add(unresolvedArguments[0].Value);
                    var unresolvedArguments1 = (object[])unresolvedArguments[1].Value;
                    if (unresolvedArguments1 == null)
                    {
                        parameters.Add(null);
                    }
                    else
                    {
                        foreach (var argument in unresolvedArguments1)
                        {
                            parameters.Add(argument);
                        }
                    }
                }
                else
                {
                    // In every other case, each argument's value becomes one parameter, in order.
                    foreach (var argument in unresolvedArguments)
                    {
                        parameters.Add(argument.Value);
                    }
                }
            }

            // The second pass keeps the positions from the first pass but converts each value.
            Parameters = new object[parameters.Count];

            int index = 0;
            foreach (var param in parameters)
            {
                if (param is CilUnresolvedType)
                {
                    var unresolved = (CilUnresolvedType) param;
                    // If the unresolved type's text contains a comma, only the text before the
                    // first comma is kept. For example, "Ns.T, Asm" becomes "Ns.T".
                    var type = unresolved.ToString();
                    if (type.Contains(","))
                        type = type.GetAllTextBeforeSubstring(",");

                    Parameters[index] = type;

                    // The type name is still stored as the parameter, and the error only marks the
                    // set as not runnable here. When there are several errors, the last one wins.
                    ResolutionError = "Unable to transfer System.Type from a statically analysed domain into a dynamic runtime domain.  Please change your 'Framework utilisation type for MSTest' setting to 'UseDynamicAnalysis' to run this test.";
                }
                else if (param is string[])
                {
                    // String arrays are tested before the general Array case, so they pass through
                    // intact instead of being replaced with null.
                    Parameters[index] = param;
                }
                else if (param is Array)
                {
                    ResolutionError = "Unable to transfer an Array from a statically analysed domain into a dynamic runtime domain.  Please change your 'Framework utilisation type for MSTest' setting to 'UseDynamicAnalysis' to run this test.";
                    Parameters[index] = null;
                }
                else
                {
                    Parameters[index] = param;
                }

                index++;
            }
        }

        private object flattenArrayArgument(object value)
        {
            if (value is object[])
                return ((object[]) value).Select(a => flattenArrayArgument(a)).ToArray();
            return value;
        }

        private static readonly object[] _noParameters = new object[0];

        public object[] Parameters { get; private set; }

        /// <summary>
        /// This stays null unless the second pass meets an unresolved type or a non-string array.
        /// </summary>
        public string ResolutionError { get; private set; }
    }
}
