/*
 * Client side of the WCF pipe. Connect builds a channel factory for the named endpoint and opens
 * one channel, and remote instances created afterwards send their requests through that channel
 * via WcfRequestHandler. Connect must run before the other calls, since they use the channel or
 * factory it sets up. ResetConnection takes a fresh channel from the same factory, but proxies
 * created earlier keep the channel they captured at creation.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;

namespace nCrunch.TaskRunner.Ipc.Wcf
{
	public class WcfPipeClient : IPipeClient, IDisposable
	{
		readonly SerializationContract contract;
		ChannelFactory<IPipeServerRequestHandler> pipeChannelFactory;
		IPipeServerRequestHandler serviceInstance;
		readonly Binding communicationBinding;
		bool connected;

		public WcfPipeClient(SerializationContract contract, Binding binding)
		{
			this.communicationBinding = binding;
			this.contract = contract;
		}

		public void Dispose()
		{
			try
			{
				pipeChannelFactory.Close();
			}
			catch
			{
			}
		}

		public void Connect(string remoteEndpointName)
		{
			// A second Connect is ignored, even if it names a different endpoint.
			if (connected)
				return;

			pipeChannelFactory = new ChannelFactory<IPipeServerRequestHandler>(communicationBinding, new EndpointAddress(WcfPipeServer.CreateEndpointUri(remoteEndpointName)));
			serviceInstance = pipeChannelFactory.CreateChannel();
			connected = true;
		}

		public T CreateRemoteInstance<T>(FilePath remoteInstanceAssembly, Action<object> outOfBandMessageHandler)
		{
			return (T)new RemoteInstance(typeof(T), new WcfRequestHandler(serviceInstance), contract, false, remoteInstanceAssembly, outOfBandMessageHandler).Instance;
		}

		public object CreateRemoteInstance(Type remoteInstanceType, FilePath remoteInstanceAssembly, Action<object> outOfBandMessageHandler)
		{
			return new RemoteInstance(remoteInstanceType, new WcfRequestHandler(serviceInstance), contract, false, remoteInstanceAssembly, outOfBandMessageHandler).Instance;
		}

		public void TestConnection()
		{
			serviceInstance.TestConnection();
		}

		public void ResetConnection()
		{
			serviceInstance = pipeChannelFactory.CreateChannel();
		}
	}
}
