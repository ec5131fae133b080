/*
 * Base for sinks that receive xUnit messages as untyped objects.
 */
namespace nCrunch.Module.XUnit3
{
    public abstract class XunitMessageSink
    {
        public abstract bool OnMessage(object message);
    }
}
