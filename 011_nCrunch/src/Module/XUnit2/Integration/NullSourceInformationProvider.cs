/*
 * Gives xUnit a source-information provider that returns an empty SourceInformation for every test
 * case and has nothing to dispose.
 */
using Xunit;
using Xunit.Abstractions;

namespace nCrunch.Module.XUnit2.Integration
{
    public class NullSourceInformationProvider : ISourceInformationProvider
    {
        public ISourceInformation GetSourceInformation(ITestCase testCase)
        {
            return new SourceInformation();
        }

        public void Dispose()
        {
        }
    }
}
