/*
 * Builds the caller-side proxy for a remote type. It looks in the same assembly for a type named
 * after the remote type's full name plus 'Proxy', so 'A.B.Worker' needs 'A.B.WorkerProxy'. That
 * proxy must implement ICompositionProxyCommunicator and have a parameterless constructor. It is
 * then given a RemoteProxyCommunicator holding the request handler, contract and settings.
 */
using System;
using System.Linq;
using System.Reflection;
using nCrunch.Common.IO;
using nCrunch.Common.Ipc;
using nCrunch.Common.Serialization;

namespace nCrunch.TaskRunner.Ipc
{
	public class RemoteInstance
	{
		public RemoteInstance(Type remoteInstanceType, IIpcRequestHandler requestHandler, SerializationContract contract, bool stringCachingAllowed, FilePath taskAssemblyFilePath, Action<object> outOfBandMessageHandler)
		{
			Type proxyType = remoteInstanceType.Assembly.GetType($"{remoteInstanceType.FullName}Proxy", false);

			if (proxyType == null)
			{
				throw new Exception(string.Format("Remote instance type ({0}) does not have a corresponding proxy type", remoteInstanceType));
			}

			if (!proxyType.GetInterfaces().Contains(typeof (ICompositionProxyCommunicator)))
			{
				throw new Exception(string.Format("Remote instance type ({0}) does not have a corresponding proxy type that implements ICompositionProxyCommunicator", remoteInstanceType));
			}

			Instance = Activator.CreateInstance(proxyType);
			((ICompositionProxyCommunicator)Instance).RemoteProxyCommunicator = new RemoteProxyCommunicator(taskAssemblyFilePath, remoteInstanceType, requestHandler, outOfBandMessageHandler, contract, stringCachingAllowed);
		}

		public object Instance { get; }
	}
}
