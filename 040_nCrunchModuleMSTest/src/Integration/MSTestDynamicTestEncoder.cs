/*
 * Places no restriction on parameters: no encoding error is ever reported and each value is hashed
 * unchanged.
 */
namespace nCrunch.Module.MSTest.Integration
{
    public class MSTestDynamicTestEncoder : IMSTestResolvedTestEncoder
    {
        public string GetParameterEncodingError(object[] parameters)
        {
            return null;
        }

        public object GetParameterValueToHash(object parameter)
        {
            return parameter;
        }
    }
}
