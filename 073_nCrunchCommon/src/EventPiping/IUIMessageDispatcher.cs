namespace nCrunch.Common.EventPiping
{
    /// <summary>
    /// Dispatches routed events onto the UI thread, for subscribers that asked for it.
    /// </summary>
    public interface IUIMessageDispatcher : IMessageDispatcher
    {
    }
}
