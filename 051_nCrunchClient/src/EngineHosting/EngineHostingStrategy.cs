namespace nCrunch.Client.EngineHosting
{
    public enum EngineHostingStrategy
    {
        /// <summary>
        /// These values are explicit because the strategy may be stored as a number.
        /// </summary>
        HostInsideIDE = 0,
        x86SatelliteProcess = 1,
        x64SatelliteProcess = 2,

        /// <summary>
        /// The console tool's name for hosting the engine in the calling process.
        /// </summary>
        SharedProcess = HostInsideIDE,
    }
}
