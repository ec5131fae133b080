/*
 * Plain engine handle: Dispose does nothing and no reinitialisation is needed after disabling;
 * both members are virtual for subclasses to change.
 */
namespace nCrunch.Client.EngineHosting
{
    public class HostedEngineHandle
    {
        public HostedEngineHandle(IHostedEngine engine)
        {
            Engine = engine;
        }

        public IHostedEngine Engine { get; private set; }

        public virtual void Dispose()
        {
        }

        public virtual bool RequiresReinitialisationAfterDisabled => false;
    }
}
