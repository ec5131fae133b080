using System.Threading;
using Xunit.Abstractions;

namespace nCrunch.Module.XUnit2.Integration;

/// <summary>
/// Base of the sinks that follow one xUnit discovery or run. Messages arrive on xUnit's threads,
/// so the caller waits for the sink to see the message that ends the operation.
/// </summary>
public abstract class XUnitMessageSink : IMessageSink
{
    /// <summary>
    /// Auto-reset, so a sink reused for several Find calls waits for each one in turn.
    /// </summary>
    private readonly AutoResetEvent _completeEvent = new AutoResetEvent(false);

    public abstract bool OnMessage(IMessageSinkMessage message);

    protected void MarkComplete()
    {
        _completeEvent.Set();
    }

    public void WaitUntilComplete()
    {
        _completeEvent.WaitOne();
    }
}
