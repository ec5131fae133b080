namespace nCrunch.TaskRunner.Shared.Ipc
{
	/// <summary>
	/// A pipe server that can send a message back to the client that answers no request.
	/// </summary>
	public interface IOutOfBandMessageHandlingPipeServer
	{
		void PushOutOfBandMessageBackThroughPipe(byte[] messageData);
	}
}
