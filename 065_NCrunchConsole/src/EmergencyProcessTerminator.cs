using System;

namespace NCrunch.Console
{
    /// <summary>
    /// Ends the process at once with the given result as its exit code.
    /// </summary>
    public class EmergencyProcessTerminator : IEmergencyProcessTerminator
    {
        public void SelfTerminate(ConsoleReturnResult returnResult)
        {
            Environment.Exit((int)returnResult);
        }
    }
}
