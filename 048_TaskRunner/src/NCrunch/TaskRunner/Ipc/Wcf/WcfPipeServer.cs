/*
 * Hosts a WCF service on a named pipe on the local machine and hands each request to a
 * PipeServerRequestHandler built from the given serialization contract. The constructor builds the
 * address and binding, then opens the host at once, so the server is listening as soon as it is
 * constructed. Dispose closes the host again.
 */
namespace nCrunch.TaskRunner.Ipc.Wcf
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    using nCrunch.Common.Serialization;

    public class WcfPipeServer : IPipeServer, IDisposable
    {
        private readonly ServiceHost backingServiceHost;

        public WcfPipeServer(SerializationContract contract, string serverEndpointName)
        {
            var serverEndpoint = CreateEndpointUri(serverEndpointName);

            // Passing an instance, not a type, makes the host serve every request with this one
            // handler object.
            this.backingServiceHost = new ServiceHost(new PipeServerRequestHandler(contract), serverEndpoint);
            this.backingServiceHost.AddServiceEndpoint(typeof(IPipeServerRequestHandler), CreateNamedPipeBinding(), serverEndpoint);
            this.backingServiceHost.Open();
        }

        public void Dispose()
        {
            this.backingServiceHost.Close();
        }

        public static Uri CreateEndpointUri(string endpointName)
        {
            var serverEndpoint = new[]
                                {
                                    Uri.UriSchemeNetPipe, "://", Environment.MachineName, "/", endpointName
                                };

            return new Uri(string.Concat(serverEndpoint));
        }

        public static Binding CreateNamedPipeBinding()
        {
            // Size and reader quotas are raised to their maximum so large messages are not
            // rejected. The infinite receive timeout keeps idle connections open, while a send
            // fails after 30 minutes.
            return new NetNamedPipeBinding
                   {
                       MaxReceivedMessageSize = int.MaxValue,
                       MaxBufferSize = int.MaxValue,
                       ReaderQuotas =
                       {
                           MaxArrayLength = int.MaxValue,
                           MaxStringContentLength = int.MaxValue,
                           MaxDepth = int.MaxValue
                       },
                       ReceiveTimeout = TimeSpan.MaxValue,
                       SendTimeout = TimeSpan.FromMinutes(30)
                   };
        }
    }
}
