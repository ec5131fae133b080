/*
 * Moves grid messages and the file contents attached to them over one authenticated stream, using
 * a send thread and a receive thread. SendMessage only queues a message. The send thread drains
 * the queue in order, writing each message and any file frames that follow it before flushing. The
 * receive thread reads frames, deserializes messages and either passes them to the messageReceived
 * callback or, for file data messages, reads the following frames to where the file data handler
 * says. Whichever thread fails first, or Dispose, closes the queue, stream and socket, and the
 * closed callback fires once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Threading;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.Core.Grid.Messages;

namespace nCrunch.Core.Grid.Connectivity
{
    /// <summary>
    /// One authenticated grid socket, shared by NetworkClient and NetworkServer. Each frame is a
    /// 4-byte length, a kind byte and the payload. A message is its binary serialization (deflated
    /// when the sender compresses); a file data message is followed by its file's bytes in frames
    /// of at most 49152 bytes and an end frame, or a failure frame when the file could not be read.
    /// Messages are sent in order from a queue by a thread of their own.
    /// </summary>
    public class GridConnection : IDisposable
    {
        /// <summary>
        /// The kind goes in the header's fifth byte: kinds 0 and 1 carry a message, while 2 to 4
        /// only follow a file data message.
        /// </summary>
        private const byte _messageFrame = 0;
        private const byte _compressedMessageFrame = 1;
        private const byte _fileDataFrame = 2;
        private const byte _fileDataEndFrame = 3;
        private const byte _fileDataFailedFrame = 4;
        /// <summary>
        /// This is the size of the reused read buffer, so a 100000-byte file goes out as frames of
        /// 49152, 49152 and 1696 bytes, then an end frame.
        /// </summary>
        private const int _chunkSize = 49152;

        private readonly TcpClient _socket;
        private readonly Stream _stream;
        private readonly BinarySerializer _sendSerializer;
        private readonly BinarySerializer _receiveSerializer;
        private readonly bool _useCompression;
        private readonly BlockingCollection<GridMessage> _sendQueue = new BlockingCollection<GridMessage>();
        private Action<GridMessage> _messageReceived;
        private Func<IReceivedFileDataHandler> _fileDataHandler;
        private Action<string> _closed;
        /// <summary>
        /// Holds 0 while open and 1 once close has run; it is swapped with Interlocked.Exchange so
        /// close acts only once.
        /// </summary>
        private int _isClosed;
        /// <summary>
        /// Both counters are changed with Interlocked and read with Interlocked.Read, because other
        /// threads read them and 64-bit reads are not atomic in a 32-bit process.
        /// </summary>
        private long _numberOfMessagesSent;
        private long _numberOfMessagesReceived;

        public GridConnection(TcpClient socket, Stream authenticatedStream, GridAddress remoteAddress, SerializationContract serializationContract, bool useCompression)
        {
            _socket = socket;
            _stream = authenticatedStream;
            RemoteAddress = remoteAddress;
            // This setting only affects what this side writes; the reader chooses whether to
            // inflate from each frame's kind, so the two ends need not agree.
            _useCompression = useCompression;
            // Two serializers, as one instance reuses a single buffer and the reader and writer
            // run at the same time.
            _sendSerializer = new BinarySerializer(serializationContract, true);
            _receiveSerializer = new BinarySerializer(serializationContract, true);
            // Starts at creation time, so a connection that has received nothing yet does not
            // report DateTime.MinValue.
            LastMessageReceivedTime = DateTime.UtcNow;
        }

        public GridAddress RemoteAddress { get; private set; }

        public long NumberOfMessagesSent => Interlocked.Read(ref _numberOfMessagesSent);

        public long NumberOfMessagesReceived => Interlocked.Read(ref _numberOfMessagesReceived);

        public DateTime LastMessageReceivedTime { get; private set; }

        /// <summary>
        /// Starts the reader and writer threads. The closed callback runs once, with the reason
        /// the connection ended (null when it was closed from this side).
        /// </summary>
        public void Start(Action<GridMessage> messageReceived, Func<IReceivedFileDataHandler> fileDataHandler, Action<string> closed)
        {
            // The callbacks are stored before the threads start, so both threads see them.
            _messageReceived = messageReceived;
            _fileDataHandler = fileDataHandler;
            _closed = closed;
            new Thread(readMessages) { IsBackground = true, Name = "Grid receive " + RemoteAddress }.Start();
            new Thread(writeMessages) { IsBackground = true, Name = "Grid send " + RemoteAddress }.Start();
        }

        public void SendMessage(GridMessage message)
        {
            try
            {
                _sendQueue.Add(message);
            }
            catch (InvalidOperationException)
            {
                // The connection is closed; the message goes nowhere.
            }
        }

        private void writeMessages()
        {
            try
            {
                // Blocks until a message is queued, and ends once close has called CompleteAdding
                // and the queue is empty; a write on the closed stream ends it sooner through the
                // catch.
                foreach (var message in _sendQueue.GetConsumingEnumerable())
                {
                    writeMessage(message);
                    // The message is counted and notified only after its frames, including any
                    // file data, have been written and flushed.
                    Interlocked.Increment(ref _numberOfMessagesSent);
                    (message as INotifyOnSendMessage)?.OnMessageSent();
                }
            }
            catch (Exception e)
            {
                // A write failure closes the whole connection, so the receive side stops too and
                // messages still queued are never sent.
                close(e.Message);
            }
        }

        private void writeMessage(GridMessage message)
        {
            var data = _sendSerializer.GetSerializedData(message);
            if (_useCompression)
                writeFrame(_compressedMessageFrame, deflate(data), -1);
            else
                writeFrame(_messageFrame, data, -1);

            var fileDataMessage = message as IClientFileDataMessage;
            if (fileDataMessage != null)
                writeFileData(fileDataMessage);

            // There is one flush per message, after its file data, so a message and the file it
            // announces leave together.
            _stream.Flush();
        }

        private void writeFileData(IClientFileDataMessage message)
        {
            Stream dataStream;
            try
            {
                // IO and access errors while opening the file become a failure frame, which keeps
                // the connection open and lets the receiver report a failed download; other
                // exceptions end the connection.
                dataStream = message.GetDataStreamForSending();
            }
            catch (IOException)
            {
                writeFrame(_fileDataFailedFrame, new byte[0], 0);
                return;
            }
            catch (UnauthorizedAccessException)
            {
                writeFrame(_fileDataFailedFrame, new byte[0], 0);
                return;
            }

            using (dataStream)
            {
                var chunk = new byte[_chunkSize];
                while (true)
                {
                    int read;
                    try
                    {
                        read = dataStream.Read(chunk, 0, chunk.Length);
                    }
                    catch (IOException)
                    {
                        // Data frames written before the read error stay sent; the receiver stores
                        // them and then treats the failure frame as a failed download.
                        writeFrame(_fileDataFailedFrame, new byte[0], 0);
                        return;
                    }

                    if (read == 0)
                        break;

                    // Passes the count read, so only the filled part of the reused buffer is
                    // written.
                    writeFrame(_fileDataFrame, chunk, read);
                }
            }

            writeFrame(_fileDataEndFrame, new byte[0], 0);
        }

        private void writeFrame(byte kind, byte[] payload, int length)
        {
            // A length of -1 means the whole payload and is used for message frames; file frames
            // pass the count actually filled.
            if (length < 0)
                length = payload.Length;

            var header = new byte[5];
            // The header is the payload length in BitConverter's byte order followed by the kind;
            // readFrame takes it apart the same way.
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, header, 0, 4);
            header[4] = kind;
            _stream.Write(header, 0, header.Length);
            _stream.Write(payload, 0, length);
        }

        private void readMessages()
        {
            try
            {
                while (true)
                {
                    byte kind;
                    var payload = readFrame(out kind);
                    if (payload == null)
                    {
                        close("The connection was closed by the remote host");
                        return;
                    }

                    var message = (GridMessage)_receiveSerializer.Deserialize(kind == _compressedMessageFrame ? inflate(payload) : payload);
                    LastMessageReceivedTime = DateTime.UtcNow;
                    Interlocked.Increment(ref _numberOfMessagesReceived);

                    var fileDataMessage = message as IClientFileDataMessage;
                    // File data messages go only to receiveFileData and never reach the
                    // messageReceived callback.
                    if (fileDataMessage != null)
                        receiveFileData(fileDataMessage);
                    else
                        _messageReceived(message);
                }
            }
            catch (Exception e)
            {
                // Any exception, including failed deserialization or a frame cut short, closes the
                // connection with its message as the reason.
                close(e.Message);
            }
        }

        /// <summary>
        /// Writes the data that follows a file data message where the handler says (or keeps it in
        /// memory), then reports the download as completed or failed. Without a handler, or when
        /// the handler gives no location, the data is read and dropped.
        /// </summary>
        private void receiveFileData(IClientFileDataMessage message)
        {
            // The handler factory is asked again for each file data message and may return null.
            var handler = _fileDataHandler?.Invoke();
            FilePath location = null;
            Stream target = null;
            if (handler != null && !message.IsDiscarded)
            {
                if (message.StoreInMemory)
                    target = new MemoryStream();
                else
                {
                    location = handler.GetFileDownloadLocation(message, RemoteAddress);
                    if (location != null)
                    {
                        location.Directory.EnsureExists();
                        target = new FileStream(location.AbsolutePath, FileMode.Create, FileAccess.Write, FileShare.Read);
                    }
                }
            }

            bool succeeded;
            // The frames are read even when target is null, so the next frame readMessages sees is
            // a message again. Disposing target here also closes the file before the handler is
            // told.
            using (target)
            {
                while (true)
                {
                    byte kind;
                    var payload = readFrame(out kind);
                    if (payload == null)
                        throw new IOException("The connection was closed while file data was being received");

                    if (kind == _fileDataFrame)
                    {
                        target?.Write(payload, 0, payload.Length);
                        continue;
                    }

                    // Any kind other than a data frame ends the file, but only the end frame
                    // counts as success, so a failure frame leads to FileDownloadFailed.
                    succeeded = kind == _fileDataEndFrame;
                    break;
                }
            }

            if (target == null)
                return;

            // Bytes are passed only for in-memory downloads; for a file the cast gives null.
            // ToArray still works on the disposed MemoryStream.
            if (succeeded)
                handler.FileDownloadCompleted(message, (target as MemoryStream)?.ToArray(), RemoteAddress);
            else
                handler.FileDownloadFailed(message, RemoteAddress);
        }

        /// <summary>
        /// Returns null when the stream ends cleanly before a new frame.
        /// </summary>
        private byte[] readFrame(out byte kind)
        {
            kind = 0;
            var header = readExactly(5, true);
            if (header == null)
                return null;

            kind = header[4];
            var length = BitConverter.ToInt32(header, 0);
            // A negative length is rejected, and the IOException closes the connection.
            if (length < 0)
                throw new IOException("Invalid grid frame length: " + length);

            // Zero-length frames, such as end and failure frames, give an empty array without
            // reading.
            return readExactly(length, false);
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked. With allowEndOfStream set, an end
        /// before the first byte gives null; once any byte has arrived, an end throws.
        /// </summary>
        private byte[] readExactly(int count, bool allowEndOfStream)
        {
            var data = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                var read = _stream.Read(data, offset, count - offset);
                if (read == 0)
                {
                    if (offset == 0 && allowEndOfStream)
                        return null;

                    throw new IOException("The connection was closed in the middle of a grid frame");
                }

                offset += read;
            }

            return data;
        }

        private static byte[] deflate(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                // leaveOpen keeps output usable, and the deflater must be disposed before ToArray
                // so its final block is written.
                using (var deflater = new DeflateStream(output, CompressionMode.Compress, true))
                    deflater.Write(data, 0, data.Length);
                return output.ToArray();
            }
        }

        private static byte[] inflate(byte[] data)
        {
            using (var input = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                input.CopyTo(output);
                return output.ToArray();
            }
        }

        private void close(string failureMessage)
        {
            if (Interlocked.Exchange(ref _isClosed, 1) != 0)
                return;

            // Completing the queue first makes later SendMessage calls drop their messages and
            // lets the send loop finish.
            _sendQueue.CompleteAdding();
            try
            {
                // Closing the stream unblocks the other thread's pending Read or Write, which then
                // fails and calls close again as a no-op.
                _stream.Close();
                _socket.Close();
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }

            // Runs on whichever thread closed the connection; when called from Dispose, the reason
            // is null.
            _closed?.Invoke(failureMessage);
        }

        public void Dispose()
        {
            close(null);
        }
    }
}
