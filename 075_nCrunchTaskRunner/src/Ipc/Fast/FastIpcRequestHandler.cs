/*
 * Client side of the framing used over an IpcStream: each request is written as a length prefix
 * plus payload, and each response is read back in the same shape.
 */
using System;

namespace nCrunch.TaskRunner.Ipc.Fast
{
    public class FastIpcRequestHandler : IIpcRequestHandler
    {
        private IpcStream _stream;

        public FastIpcRequestHandler(IpcStream stream)
        {
            _stream = stream;
        }

        public void MakeRequest(byte[] request)
        {
            writeData(request);
        }

        private void writeData(byte[] data)
        {
            // BitConverter uses machine byte order, so both ends must share it.
            _stream.Write(BitConverter.GetBytes(data.Length), 0, sizeof(int));
            _stream.Write(data, 0, data.Length);
        }

        public byte[] ReadResponse()
        {
            var data = new byte[sizeof(int)];
            _stream.Read(data, 0, data.Length);
            var newData = new byte[BitConverter.ToInt32(data, 0)];
            _stream.Read(newData, 0, newData.Length);
            return newData;
        }
    }
}
