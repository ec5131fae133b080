/*
 * Server end of the channel: the constructor builds the message processor, connects the IpcStream,
 * then starts a background thread. That thread loops, reading a length-prefixed request, passing
 * it to IpcMessageProcessor and writing back the length-prefixed reply. Out-of-band messages
 * pushed by the processor use the same write path. Locking the stream there keeps each length
 * prefix next to its own payload when a push and a reply are written at once. The loop stops on
 * IpcConnectionClosedException or, after Dispose, once the current pass ends.
 */
using System;
using System.Threading;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.TaskRunner.Ipc;
using nCrunch.TaskRunner.Shared.Ipc;

namespace nCrunch.TaskRunner.Ipc.Fast
{
    public class FastIpcServer : IPipeServer, IOutOfBandMessageHandlingPipeServer
    {
        private IpcStream _stream;
        private IpcMessageProcessor _processor;
        /// <summary>
        /// Volatile so the reader thread sees the write made by Dispose on another thread.
        /// </summary>
        private volatile bool _disposed;

        public FastIpcServer(SerializationContract contract, string ipcName, bool stringCachingAllowed)
        {
            // The processor gets this server as its out-of-band handler, which lets created
            // endpoints push data back through writeMessageToStream.
            _processor = new IpcMessageProcessor(contract, stringCachingAllowed, this);

            _stream = new IpcStream(ipcName, true);
            _stream.Connect();
            new Thread(readAndProcessData) {IsBackground = true}.Start();
        }

        private void readAndProcessData(object state)
        {
            try
            {
                do
                {
                    byte[] lenBytes = new byte[4];
                    _stream.Read(lenBytes, 0, lenBytes.Length);
                    byte[] bytesResult = new byte[BitConverter.ToInt32(lenBytes, 0)];
                    _stream.Read(bytesResult, 0, bytesResult.Length);
                    var resultData = _processor.ProcessMessageReturningResult(bytesResult);
                    writeMessageToStream(resultData);
                }
                while (!_disposed);
            }
            catch (IpcConnectionClosedException)
            { }
        }

        private void writeMessageToStream(byte[] messageData)
        {
            lock (_stream)
            {
                _stream.Write(BitConverter.GetBytes(messageData.Length), 0, 4);
                _stream.Write(messageData, 0, messageData.Length);
            }
        }

        public void Dispose()
        {
            _disposed = true;
            // Setting the flag first means a read that ends after disposal does not start another
            // pass.
            _stream.Dispose();
        }

        public void PushOutOfBandMessageBackThroughPipe(byte[] messageData)
        {
            writeMessageToStream(messageData);
        }
    }
}
