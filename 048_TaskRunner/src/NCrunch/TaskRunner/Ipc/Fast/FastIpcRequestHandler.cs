/*
 * Frames requests on the shared IpcStream: each one is written as a four-byte BitConverter length
 * in host byte order, then the payload. Responses are read back in the same form, so a 300-byte
 * payload carries the Int32 300 first.
 */
using System;
using nCrunch.Common.IO;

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
			_stream.Write(BitConverter.GetBytes(request.Length), 0, 4);
            _stream.Write(request, 0, request.Length);
		}

		public byte[] ReadResponse()
		{
			byte[] lenBytes = new byte[4];
			_stream.Read(lenBytes, 0, lenBytes.Length);
			byte[] bytesResult = new byte[BitConverter.ToInt32(lenBytes, 0)];
			_stream.Read(bytesResult, 0, bytesResult.Length);
			return bytesResult;
		}
	}
}
