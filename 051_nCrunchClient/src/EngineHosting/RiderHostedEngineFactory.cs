/*
 * Always returns a plain handle around a new in-process RiderHostedEngine, whatever the IDE
 * version.
 */
using nCrunch.Common;

namespace nCrunch.Client.EngineHosting
{
    public class RiderHostedEngineFactory : IHostedEngineFactory
    {
        public HostedEngineHandle CreateHostedEngine(IDEVersion ideVersion)
        {
            return new HostedEngineHandle(new RiderHostedEngine());
        }
    }
}
