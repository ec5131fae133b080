/*
 * A single parameterless OnMessageSent callback for objects that are told a message was sent.
 */
namespace nCrunch.Core.Grid.Connectivity
{
    public interface INotifyOnSendMessage
    {
        void OnMessageSent();
    }
}
