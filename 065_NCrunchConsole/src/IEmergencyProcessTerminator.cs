/*
 * Declares a way to end the process with a given console result.
 */
namespace NCrunch.Console
{
    public interface IEmergencyProcessTerminator
    {
        void SelfTerminate(ConsoleReturnResult returnResult);
    }
}
