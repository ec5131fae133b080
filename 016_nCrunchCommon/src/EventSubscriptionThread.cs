namespace nCrunch.Common.EventPiping
{
    /// <summary>
    /// Chooses the thread a routed event handler runs on. The names callers use for the same
    /// thread are aliases of one value.
    /// </summary>
    public enum EventSubscriptionThread
    {
        CoreThread = 0,
        UIThread = 1,
        /// <summary>
        /// Runs the handler on the publishing thread, before Publish returns.
        /// </summary>
        Current = 2,
        ThreadPool = 3,
        /// <summary>
        /// The express dispatcher, which is not held up by work queued on the core thread.
        /// </summary>
        ExpressWorker = 4,

        Core = CoreThread,
        Background = CoreThread,
        ClientEngine = CoreThread,
        Sequential = CoreThread,
        OutboundComms = CoreThread,

        UI = UIThread,
        UiThread = UIThread,
        Main = UIThread,
        MainThread = UIThread,
        VSMain = UIThread,
        Window = UIThread,
        Foreground = UIThread,
        ForegroundThread = UIThread,
        UIAsSoonAsPossible = UIThread,

        CurrentThread = Current,
        Calling = Current,
        MyThread = Current,
        Self = Current,
        Direct = Current,
        Any = Current,
        AnyThread = Current,
        None = Current,
        Global = Current,
        EventPipingWorkerThread = Current,
        SharedEventWorker = Current,
        PostedEventWorker = Current,
        RoutedEventThread = Current
    }
}
