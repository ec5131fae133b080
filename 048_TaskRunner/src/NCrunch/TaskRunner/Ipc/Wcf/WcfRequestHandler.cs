/*
 * Adapts the WCF proxy to the request/response pair: MakeRequest runs the whole synchronous
 * exchange and stores the reply, and ReadResponse returns that reply until the next request.
 */
namespace nCrunch.TaskRunner.Ipc.Wcf
{
	public class WcfRequestHandler : IIpcRequestHandler
	{
		readonly IPipeServerRequestHandler pipeRequestHandler;
		byte[] returnData;

		public WcfRequestHandler(IPipeServerRequestHandler pipeRequestHandler)
		{
			this.pipeRequestHandler = pipeRequestHandler;
		}

		public void MakeRequest(byte[] request)
		{
			returnData = pipeRequestHandler.ExchangeData(request);
		}

		public byte[] ReadResponse()
		{
			return returnData;
		}
	}
}
