/*
 * Moves shared events between processes over a named IPC stream, with one thread per direction.
 * Routed events are queued when they pass the filter and are not republished copies; Rider lanes
 * also require a RiderSharedEvent. The writer thread sends each queued event with a 4-byte length
 * prefix. The reader thread creates and connects the stream, decodes frames, marks each event
 * republished and publishes it locally. The writer waits on _streamOpenEvent because the reader
 * creates the stream. Every serializer call locks _serializer.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.Buffering;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Serialization;
using nCrunch.Common.Threading;
using nCrunch.Core.Threading;
using nCrunch.TaskRunner.Ipc;
using nCrunch.TaskRunner.Ipc.Fast;
using nCrunch.Common.Logging;

namespace nCrunch.Client.EngineHosting
{
    public class EventPumpLane
    {
        private readonly SharedEventQueue _eventQueue = new();
        /// <summary>
        /// Manual-reset, so once the reader signals a connection it stays open for the writer.
        /// </summary>
        private readonly ManualResetEvent _streamOpenEvent = new(false);
        private PumpSerializer _serializer;
        private IpcStream _ipcStream;
        private string _ipcName;
        private Func<RoutedEvent, bool> _eventFilter;
        private bool _isEnginePump;
        private bool _isRider;
        /// <summary>
        /// Checked without a lock by eventPublished, which may run at the same time as Dispose.
        /// </summary>
        private bool _isDisposed;
        private bool _timesReported;
        private string _laneName;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        static extern uint GetTickCount();

        public EventPumpLane(string ipcName, string laneName, EventSubscriptionThread thread, bool isEnginePump, bool isRider, Func<RoutedEvent,bool> eventFilter)
        {
            _isEnginePump = isEnginePump;
            _isRider = isRider;
            _laneName = laneName;
            _eventFilter = eventFilter;

            // For example, ipcName "pump" and laneName "events" give the stream name
            // "pump_events".
            _ipcName = ipcName + "_" + laneName;
            // Both serializers use the same contract. Only the engine-side lane sets a nonzero
            // CacheTableFirstId.
            _serializer = new PumpSerializer(
                new BinarySerializer(EngineSerializationContract.Contract) { CacheTableFirstId = (uint?) (isEnginePump ? 8388607 : 0) },
                new BinarySerializer(EngineSerializationContract.Contract) { CacheTableFirstId = (uint?) (isEnginePump ? 8388607 : 0) });
            // Receives every routed event on the given thread; eventPublished does the filtering.
            EventRouter.SubscribeToAll(eventPublished, thread, false);

            EventRouter.SubscribeTo<HostingIpcConnectionClosedEvent>(ipcConnectionClosed);

            // Both loops start at once; the writer blocks until the reader has connected the
            // stream.
            ServiceLocator.Get<IThreadFactory>().CreateThread(sharedEventReaderLoop, "PumpEventReader_" + _laneName);
            ServiceLocator.Get<IThreadFactory>().CreateThread(sharedEventWriterLoop, "PumpEventWriter_" + _laneName);
        }

        /// <summary>
        /// Wraps the serialised form in a PreserializedEvent. The receiving reader unwraps it with
        /// a second Deserialize call.
        /// </summary>
        public SharedEvent PreserializeEvent(SharedEvent e)
        {
            lock (_serializer)
            {
                return new PreserializedEvent(_serializer.GetPreserializedData(e));
            }
        }

        /// <summary>
        /// Reached from ipcConnectionClosed after a reader loop ends; repeat calls return early.
        /// </summary>
        public void Dispose()
        {
            // Don't dispose more than once
            if (_isDisposed)
                return;

            EventRouter.UnsubscribeFromAll(eventPublished);

            _ipcStream.Dispose();
            _eventQueue.Dispose();

            _isDisposed = true;
        }

        private static void reportDelayedEvent(SharedEvent e, long delaySize)
        {
            // Logging is queued as a core action rather than done on the pump thread.
            QueuedActionHandler.QueueCoreAction(() => Logger.LogLine(LogVerbosity.Detailed, "Event " + e + " was stuck in IPC pipe for " + delaySize + "ms"));
        }

        /// <summary>
        /// One lane's reader ending publishes this event, and every lane in the process is
        /// subscribed to it, so all lanes dispose.
        /// </summary>
        private void ipcConnectionClosed(HostingIpcConnectionClosedEvent e)
        {
            Dispose();
        }

        private void eventPublished(RoutedEvent e)
        {
            // This function can run concurrently with Dispose
            // and that is why we first see if the event queue is
            // still viable.

            if (_isDisposed)
                return;

            if (!_eventFilter(e))
                return;

            var sharedEvent = e as SharedEvent;
            // IsRepublished marks events that arrived from the pipe. Skipping them stops an event
            // from being sent back where it came from.
            if (sharedEvent != null && !sharedEvent.IsRepublished)
            {
                // Rider lanes forward only RiderSharedEvent types.
                if (_isRider && !(sharedEvent is RiderSharedEvent))
                    return;

                _eventQueue.EnqueueEventReturningCount(sharedEvent);
            }
        }

        unsafe private void sharedEventReaderLoop()
        {
            _ipcStream = new IpcStream(_ipcName, _isEnginePump);
            _ipcStream.Connect();
            _streamOpenEvent.Set();

            byte[] buffer = new byte[16384];

            while (true)
            {
                try
                {
                    try
                    {
                        int length;
                        // Each frame starts with a 4-byte length read straight into the int,
                        // matching the prefix the writer patches in.
                        _ipcStream.Read((byte*) &length, 4);

                        // The buffer only grows. It starts at 16384 bytes; a 20000-byte frame
                        // resizes it to 20000, and it stays that size.
                        if (buffer.Length < length)
                            Array.Resize(ref buffer, length);

                        _ipcStream.Read(buffer, 0, length);

                        SharedEvent sharedEvent;
                        lock (_serializer)
                        {
                            sharedEvent = _serializer.Deserialize(buffer, false);
                        }

                        // A null event ends the loop, as does a closed connection.
                        if (sharedEvent == null)
                            break;

                        var preserialized = sharedEvent as PreserializedEvent;
                        if (preserialized != null)
                        {
                            lock (_serializer)
                            {
                                // The second pass decodes the inner payload that PreserializeEvent
                                // produced on the sending side.
                                sharedEvent = _serializer.Deserialize(preserialized.EventData, true);
                            }
                        }

                        // The flag stops eventPublished on this side from queueing the event back
                        // into the pipe.
                        sharedEvent.IsRepublished = true;
                        EventRouter.Publish(sharedEvent);
                    }
                    catch (IpcConnectionClosedException)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception is logged and the loop goes on to the next frame.
                    ServiceLocator.Get<IErrorHandler>().LogException(ex);
                }
            }

            // Reached only once the loop breaks; it causes every lane to dispose.
            EventRouter.Publish(new HostingIpcConnectionClosedEvent());
        }

        private void sharedEventWriterLoop()
        {
            _streamOpenEvent.WaitOne();

            var buffer = new BufferStream(16384);
            var writer = new BufferWriter(buffer);

            while (true)
            {
                try
                {
                    try
                    {
                        var e = _eventQueue.DequeueEvent();
                        // A null from the queue ends the writer loop.
                        if (e == null)
                            break;


                        buffer.SetLength(0);
                        // Writes a placeholder int, serialises, then rewinds and overwrites it
                        // with the payload length. A 100-byte payload gives a 104-byte buffer
                        // whose first four bytes hold 100.
                        writer.Write(0);
                        lock (_serializer)
                        {
                            _serializer.Serialize(e, writer);
                        }

                        buffer.Position = 0;
                        writer.Write((int) buffer.Length - 4);

                        buffer.Position = 0;
                        // The whole frame is copied in one go, after the prefix is patched.
                        buffer.CopyTo(_ipcStream);
                    }
                    catch (IpcConnectionClosedException)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    ServiceLocator.Get<IErrorHandler>().LogException(ex);
                }
            }
        }
    }
}
