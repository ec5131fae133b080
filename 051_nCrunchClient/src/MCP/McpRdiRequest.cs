using System;
using System.Threading;
using nCrunch.Common;

namespace nCrunch.Client.MCP
{
    /// <summary>
    /// One RDI request published to the engine, waited on by the MCP thread until the response
    /// with its request ID arrives on the core thread.
    /// </summary>
    public class McpRdiRequest : IDisposable
    {
        private readonly ManualResetEvent _responseArrived = new ManualResetEvent(false);
        private object _response;

        public Guid RequestId { get; } = Guid.NewGuid();

        public bool HasResponse { get; private set; }

        /// <summary>
        /// Responses to other requests are ignored.
        /// </summary>
        public void Complete(Guid requestId, object response)
        {
            if (requestId != RequestId)
                return;

            _response = response;
            HasResponse = true;
            _responseArrived.Set();
        }

        /// <summary>
        /// Releases the waiting caller without a response; Wait then returns null.
        /// </summary>
        public void Invalidate()
        {
            _responseArrived.Set();
        }

        public object Wait(int timeoutMilliseconds)
        {
            if (!_responseArrived.WaitOne(timeoutMilliseconds))
                throw new UserException("The RDI request did not complete within " + timeoutMilliseconds + " ms.");

            return _response;
        }

        public void Dispose()
        {
            _responseArrived.Close();
        }
    }
}
