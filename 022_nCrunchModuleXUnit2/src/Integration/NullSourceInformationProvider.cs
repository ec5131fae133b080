/*
 * Gives xUnit an empty SourceInformation for every test case and holds nothing to dispose.
 */
using Xunit;
using Xunit.Abstractions;

namespace nCrunch.Module.XUnit2.Integration;

public class NullSourceInformationProvider : ISourceInformationProvider
{
    public ISourceInformation GetSourceInformation(ITestCase testCase) => new SourceInformation();

    public void Dispose() {}
}
