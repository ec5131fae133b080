/*
 * Serves the pipe contract as one shared WCF instance, passing each incoming byte payload to a
 * single IpcMessageProcessor and returning the bytes it produces.
 */
using System.ServiceModel;

namespace nCrunch.TaskRunner.Ipc.Wcf
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
	public class PipeServerRequestHandler : IPipeServerRequestHandler
	{
		readonly IpcMessageProcessor pipeMessageProcessor;

		public PipeServerRequestHandler(nCrunch.Common.Serialization.SerializationContract contract)
		{
			pipeMessageProcessor = new IpcMessageProcessor(contract, false, null);
		}
  
		public byte[] ExchangeData(byte[] data)
		{
			return pipeMessageProcessor.ProcessMessageReturningResult(data);
		}

		/// <summary>
		/// Does nothing, so a call that completes without a fault is the whole result.
		/// </summary>
		public void TestConnection()
		{
		}
	}
}
