/*
 * Checks and hashes data-row parameters produced by static analysis, where type arguments are
 * Cecil TypeReference objects rather than runtime types.
 */
using System;
using Mono.Cecil;
using nCrunch.Compiler.CecilReflection;

namespace nCrunch.Module.MSTest.Integration
{
    public class MSTestStaticTestEncoder : IMSTestResolvedTestEncoder
    {
        public string GetParameterEncodingError(object[] parameters)
        {
            // The first TypeReference or array found decides the message; null means every
            // parameter can be passed on.
            foreach (var parameter in parameters)
            {
                if (parameter is TypeReference)
                    return "Unable to transfer System.Type from a statically analysed domain into a dynamic runtime domain.  Please change your 'Framework utilisation type for MSTest' setting to 'UseDynamicAnalysis' to run this test.";

                if (parameter is Array)
                    return "Unable to transfer an Array from a statically analysed domain into a dynamic runtime domain.  Please change your 'Framework utilisation type for MSTest' setting to 'UseDynamicAnalysis' to run this test.";
            }
            return null;
        }

        public object GetParameterValueToHash(object parameter)
        {
            // A type is hashed by its full name and an array by null; other values are returned as
            // they are.
            if (parameter is TypeReference)
                return ((TypeReference) parameter).FullName;
            if (parameter is Array)
                return null;
            return parameter;
        }
    }
}
