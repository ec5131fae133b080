/*
 * Creates a handle to a hosted engine for a given IDE version.
 */
using nCrunch.Common;

namespace nCrunch.Client.EngineHosting
{
    public interface IHostedEngineFactory
    {
        HostedEngineHandle CreateHostedEngine(IDEVersion ideVersion);
    }
}
