/*
 * Supplies the encoder hooks that serialise resolved MSTest test parameters.
 */
namespace nCrunch.Module.MSTest.Integration
{
    public interface IMSTestResolvedTestEncoder
    {
        string GetParameterEncodingError(object[] parameters);
        object GetParameterValueToHash(object parameter);
    }
}
