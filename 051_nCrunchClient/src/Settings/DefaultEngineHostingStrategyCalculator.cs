using System;
using nCrunch.Client.EngineHosting;

namespace nCrunch.Client.Settings
{
    /// <summary>
    /// The engine is hosted outside the IDE by default, in a process matching the machine's
    /// bitness.
    /// </summary>
    public static class DefaultEngineHostingStrategyCalculator
    {
        public static EngineHostingStrategy CalculateDefaultHostingStrategy()
        {
            return Environment.Is64BitOperatingSystem ? EngineHostingStrategy.x64SatelliteProcess : EngineHostingStrategy.x86SatelliteProcess;
        }
    }
}
