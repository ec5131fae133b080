/*
 * WCF service contract with a byte-array exchange operation and a parameterless void operation.
 */
using System.ServiceModel;

namespace nCrunch.TaskRunner.Ipc.Wcf
{
	[ServiceContract]
	public interface IPipeServerRequestHandler
	{
		[OperationContract]
		byte[] ExchangeData(byte[] data);

		[OperationContract]
		void TestConnection();
	}
}
