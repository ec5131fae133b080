/*
 * Tells resolved MSTest tests how to treat parameters when encoding them for static analysis.
 */
using System;

namespace nCrunch.Module.MSTest.Integration
{
    public class MSTestCilTestEncoder: IMSTestResolvedTestEncoder
    {
        public string GetParameterEncodingError(object[] parameters)
        {
            // Never reports an error, so all parameter sets are accepted.
            return null;
        }

        public object GetParameterValueToHash(object parameter)
        {
            // Arrays other than string[], such as int[], contribute null to the hash.
            if (parameter is Array && !(parameter is string[]))
                return null;

            return parameter;
        }
    }
}
