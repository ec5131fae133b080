namespace nCrunch.Common
{
    /// <summary>
    /// Chooses whether a routed event handler runs on the core thread or the UI thread.
    /// </summary>
    public enum EventSubscriptionThread
    {
        CoreThread = 0,
        UIThread = 1,
    }
}
