namespace nCrunch.TaskRunner.Ipc
{
	/// <summary>
	/// Sends one serialised request over a pipe and reads the serialised messages that come back.
	/// </summary>
	public interface IIpcRequestHandler
	{
		void MakeRequest(byte[] request);

		byte[] ReadResponse();
	}
}
