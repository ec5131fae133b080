/*
 * Reports no encoding error for any parameter set, and hashes each parameter as the parameter
 * value itself.
 */
using System.Reflection;
using nCrunch.Module.MSTest.Shared.Integration;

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
