using System;

namespace NCrunch.Console
{
    /// <summary>
    /// Ends the process at once with the configuration error code; the given result is not used.
    /// </summary>
    public class EmergencyProcessTerminator : IEmergencyProcessTerminator
    {
        public void SelfTerminate(ConsoleReturnResult returnResult)
        {
            Environment.Exit((int)ConsoleReturnResult.ConfigurationError);
        }
    }
}
