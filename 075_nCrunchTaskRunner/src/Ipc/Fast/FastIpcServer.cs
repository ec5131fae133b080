/*
 * Host side of the request/response loop: the constructor connects the IpcStream as host and
 * starts a background thread that reads length-prefixed messages, hands each to
 * IpcMessageProcessor and writes the result back. Out-of-band pushes from the processor also go
 * through writeMessageToStream. Dispose raises the flag and closes the stream, which makes a
 * blocked read throw IpcConnectionClosedException and ends the thread.
 */
using System;
using System.Threading;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.TaskRunner.Shared.Ipc;

namespace nCrunch.TaskRunner.Ipc.Fast
{
    public class FastIpcServer : IPipeServer, IDisposable, IOutOfBandMessageHandlingPipeServer
    {       
        private IpcStream _stream;
        private IpcMessageProcessor _processor;
        private volatile bool _disposed;

        public FastIpcServer(SerializationContract contract, string ipcName, bool stringCachingAllowed)
        {            
            _processor = new IpcMessageProcessor(contract, stringCachingAllowed, this);
            _stream = new IpcStream(ipcName, true);
            // Blocks with no timeout until the peer has created its mapping and set the
            // reader-init event.
            _stream.Connect();

#pragma warning disable CA2000
            new Thread(readAndProcessData) { IsBackground = true }.Start();
#pragma warning restore CA2000
        }

        private void readAndProcessData(object state)
        {
            try
            {
                do
                {
                    var data = new byte[4];
                    _stream.Read(data, 0, data.Length);
                    var newData = new byte[BitConverter.ToInt32(data, 0)];
                    _stream.Read(newData, 0, newData.Length);

                    // Failures inside the processor come back as a serialized
                    // ExceptionThrownMessage, so a failing call still gets a reply.
                    var resultMessageData = _processor.ProcessMessageReturningResult(newData);
                    writeMessageToStream(resultMessageData);
                } while (!_disposed);
            }
            catch(IpcConnectionClosedException)
            {
                // Connection has been explicitly closed; terminate the read thread.
            }
        }

        private void writeMessageToStream(byte[] messageData)
        {
            // The lock keeps a length prefix and its payload together when the read thread and an
            // out-of-band push write at the same time.
            lock (_stream)
            {
                _stream.Write(BitConverter.GetBytes(messageData.Length), 0, sizeof(int));
                _stream.Write(messageData, 0, messageData.Length);
            }
        }
        
        public void Dispose()
        {
            _disposed = true;
            _stream.Dispose();
        }

        public void PushOutOfBandMessageBackThroughPipe(byte[] messageData)
        {
            writeMessageToStream(messageData);
        }
    }
}
