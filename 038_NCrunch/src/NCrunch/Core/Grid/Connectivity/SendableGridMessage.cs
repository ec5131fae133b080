/*
 * Hands out a message held in a memory stream as chunks of at most 49152 bytes, then returns null
 * and closes the stream once every byte has been given out.
 */
using System;
using System.IO;
using nCrunch.Core.Grid.Messages;

namespace nCrunch.Core.Grid.Connectivity
{
    public class SendableGridMessage : IChunkableMessage
    {
        private int _position;
        private readonly MemoryStream _content;

        public SendableGridMessage(MemoryStream messageContent)
        {
            _content = messageContent;
        }

        public long Size => _content.Length;

        public byte[] GetNextSendableDataChunk()
        {
            // _position counts the bytes handed out. For example, 100000 bytes give chunks of
            // 49152, 49152 and 1696, then null.
            var chunkSize = (int)Math.Min((_content.Length - _position), 49152L);

            if (chunkSize == 0)
            {
                _content.Close();
                
                return null;
            }

            var chunk = new byte[chunkSize];
            _content.Read(chunk, 0, chunkSize);
            _position += chunkSize;
            
            return chunk;
        }
    }
}
