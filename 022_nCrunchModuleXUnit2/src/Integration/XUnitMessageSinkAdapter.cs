using Xunit.Abstractions;

namespace nCrunch.Module.XUnit2.Integration;

/// <summary>
/// The sink handed to xUnit once, forwarding to whichever sink is set now: xUnit keeps the sinks
/// it is given (test cases hold their diagnostic sink), while discovery and each run follow with
/// their own.
/// </summary>
public class XUnitMessageSinkAdapter : IMessageSink
{
    public XUnitMessageSink MessageSink { get; set; }

    public bool OnMessage(IMessageSinkMessage message)
    {
        var messageSink = MessageSink;
        return messageSink == null || messageSink.OnMessage(message);
    }
}
