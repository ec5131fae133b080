/*
 * Receives mouse events for one editor through a named shared-memory ring buffer and replays them
 * on the UI thread against a WPF mouse simulator. The constructor opens the mapping and a named
 * auto-reset event, both keyed by the editor GUID. It also subscribes the same handlers to router
 * events and starts a background reader thread. The reader compares the writer counter at offset 0
 * with its own read offset, decodes each 32-byte record and queues a leave or mouse event onto the
 * UI thread. When no data arrives it spins briefly, then blocks on the event. Close stops the
 * reader and disposes the mapping, while moving the editor to the background or foreground stops
 * or restarts the reader and keeps the read offset.
 */
namespace nCrunch.RiderIntegration.Editor.Rdi
{
    using System;
    using System.IO.MemoryMappedFiles;
    using System.Linq;
    using System.Threading;
    using Common.EventPiping;
    using Core.Threading;
    using Events;
    using nCrunch.Common;
    using QueuedActionHandler = nCrunch.Core.Threading.QueuedActionHandler;

    public class RiderRdiEditorMouseHandler
    {
        /// <summary>
        /// Each record is eight ints, 32 bytes; the field offsets below read bytes 0 to 11 and 20
        /// to 31 of a record.
        /// </summary>
        public static readonly int MemoryMapRecordSize = sizeof(int) * 8;
        /// <summary>
        /// One leading counter int plus 10000 records: 4 + 10000 * 32 = 320004 bytes.
        /// </summary>
        public static readonly int MemoryMapSize = sizeof(int) + (MemoryMapNumberOfRecords * MemoryMapRecordSize);
        /// <summary>
        /// Offset 0 holds the byte offset of the record the writer last wrote; records begin at 4,
        /// so 0 means nothing has been written yet.
        /// </summary>
        public const int MemoryMapWriteIntCounter = 0;
        /// <summary>
        /// Field offsets are relative to a record start: X 0, Y 4, Button 8, ButtonState 20,
        /// IsLeave 24, IsMove 28.
        /// </summary>
        public const int MemoryMapX = 0;
        public const int MemoryMapY = MemoryMapX + sizeof(int);
        public const int MemoryMapButton = MemoryMapY + sizeof(int);
        public const int MemoryMapButtonState = MemoryMapButton + (sizeof(int) * 3);
        public const int MemoryMapIsLeave = MemoryMapButtonState + sizeof(int);
        public const int MemoryMapIsMove = MemoryMapIsLeave + sizeof(int);
        /// <summary>
        /// The first record sits just after the counter, and the read offset wraps back here.
        /// </summary>
        public const int MemoryMapStart = sizeof(int);
        public const int MemoryMapNumberOfRecords = 10000;
        private readonly RiderRdiEditor _editor;
        private readonly EventWaitHandle _dataReadyEventWaitHandle;
        private readonly MemoryMappedViewAccessor _accessor;

        private Thread _eventBackgroundThread;
        private volatile bool _stopProcessing;
        private IWpfMouseSimulator _mouseSimulator;
        private MemoryMappedFile _sharedMemory;

        public static string GetMappedFileName(Guid editorGuid)
        {
            return $"{editorGuid}-mouse-events";
        }

        /// <summary>
        /// A named auto-reset event: each Set releases one WaitOne and then clears, and any handle
        /// opened with the same GUID-derived name shares it.
        /// </summary>
        public static EventWaitHandle GetWaitHandle(Guid editorGuid)
        {
            return new EventWaitHandle(false, EventResetMode.AutoReset, $"{editorGuid}-mouse-events-EventWaitHandle");
        }

        public RiderRdiEditorMouseHandler(RiderRdiEditor editor, IWpfMouseSimulator mouseSimulator = null)
        {
            _editor = editor;
            _mouseSimulator = mouseSimulator;
            
            // CreateOrOpen lets either side create the mapping first while the other attaches to
            // the same memory.
            _sharedMemory = MemoryMappedFile.CreateOrOpen(GetMappedFileName(_editor.TrackedEditor.EditorGuid), MemoryMapSize);
            _accessor = _sharedMemory.CreateViewAccessor();
            _dataReadyEventWaitHandle = GetWaitHandle(_editor.TrackedEditor.EditorGuid);

            // These handlers also get events published through the router for this editor GUID,
            // run on the UI thread, alongside those read from shared memory.
            EventRouter.SubscribeTo<RiderRdiMouseEvent>(mouseEvent, EventSubscriptionThread.UI, _editor.TrackedEditor.EditorGuid);
            EventRouter.SubscribeTo<RiderRdiMouseLeaveEvent>(mouseLeaveEvent, EventSubscriptionThread.UI, _editor.TrackedEditor.EditorGuid);

            createAndStartBackgroundThread();
        }

        private void createAndStartBackgroundThread()
        {
            _eventBackgroundThread = new Thread(listenForEventHandleInBackground) { Priority = ThreadPriority.AboveNormal, IsBackground = true };
            _eventBackgroundThread.Start();
        }

        private void listenForEventHandleInBackground()
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // From 0 to 100 this counts empty polls since the last record, and -1 marks a pass
                // that was woken from the event.
                var pollAttempt = 0;

                while (!_stopProcessing)
                {
                    // After 101 empty polls the thread blocks until signalled, and -1 sends a
                    // woken pass that found no record straight back to waiting.
                    if (pollAttempt > 100 || pollAttempt < 0)
                    {
                        _dataReadyEventWaitHandle.WaitOne();
                        pollAttempt = -1;
                    }
                    else
                    {
                        pollAttempt++;
                    }

                    try
                    {
                        var lastWrittenIndex = _accessor.ReadInt32(MemoryMapWriteIntCounter);

                        // Example: the writer's first record at 4 sets the counter to 4, so the
                        // expected next slot is 36. The read index is 4, so that record is read
                        // and the index becomes 36, which matches and ends the loop. Re-reading
                        // the counter per record drains records written meanwhile in the same
                        // pass.
                        while (isNotInitialState(lastWrittenIndex) &&
                               weAreNotCaughtUpWithTheWriter(lastWrittenIndex) &&
                               (!_stopProcessing))
                        {
                            var x = _accessor.ReadInt32(_nextReadIndex + MemoryMapX);
                            var y = _accessor.ReadInt32(_nextReadIndex + MemoryMapY);
                            var button = _accessor.ReadInt32(_nextReadIndex + MemoryMapButton);
                            var buttonState = _accessor.ReadInt32(_nextReadIndex + MemoryMapButtonState);
                            var isLeave = _accessor.ReadInt32(_nextReadIndex + MemoryMapIsLeave);
                            var isMove = _accessor.ReadInt32(_nextReadIndex + MemoryMapIsMove);

                            _nextReadIndex += MemoryMapRecordSize;

                            // The last record starts at 4 + 9999 * 32 = 319972; adding 32 gives
                            // 320004, equal to MemoryMapSize, so reading wraps to 4.
                            if (_nextReadIndex >= MemoryMapSize)
                            {
                                _nextReadIndex = MemoryMapStart;
                            }

                            if (isLeave > 0)
                            {
                                // The locals are declared inside the loop, so each queued action
                                // captures its own record's values.
                                QueuedActionHandler.QueueUIAction(() => mouseLeaveEvent(new RiderRdiMouseLeaveEvent(_editor.TrackedEditor.EditorGuid)), true);
                            }
                            else
                            {
                                QueuedActionHandler.QueueUIAction(() => mouseEvent(new RiderRdiMouseEvent(_editor.TrackedEditor.EditorGuid, x, y, button, (RiderRdiMouseEvent.MouseButtonState)buttonState, isMove > 0)), true);
                            }

                            lastWrittenIndex = _accessor.ReadInt32(MemoryMapWriteIntCounter);
                            // The spin budget restarts after every record read.
                            pollAttempt = 0;
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // This can occur when this object is closing and the events don't complete fast enough.
                    }

                    // Gives up the time slice between polls so spinning does not monopolise a
                    // core.
                    Thread.Yield();
                }
            });
        }

        /// <summary>
        /// Uses the same wrap rule as the reader: the reader is caught up when its offset equals
        /// the slot after the writer's last record.
        /// </summary>
        private bool weAreNotCaughtUpWithTheWriter(int indexWhereLastRecordWasWritten)
        {
            int nextExpectedRecordIndex = indexWhereLastRecordWasWritten + MemoryMapRecordSize;
            
            if (nextExpectedRecordIndex >= MemoryMapSize)
            {
                nextExpectedRecordIndex = MemoryMapStart;                
            }

            return nextExpectedRecordIndex != _nextReadIndex;
        }

        private static bool isNotInitialState(int indexWhereLastRecordWasWritten)
        {
            return indexWhereLastRecordWasWritten != MemoryMapWriteIntCounter;
        }

        public RiderRdiMouseEvent LastMouseEvent { get; private set; }
        /// <summary>
        /// Only the reader thread advances this offset, and it survives thread restarts, so a new
        /// reader resumes where the last one stopped.
        /// </summary>
        private int _nextReadIndex = MemoryMapStart;

        private void mouseLeaveEvent(RiderRdiMouseLeaveEvent riderRdiMouseLeaveEvent)
        {
            if (_editor.TextWindowCanvas == null)
            {
                return;
            }

            // The simulator is created lazily once the canvas exists, and one passed to the
            // constructor is kept.
            _mouseSimulator ??= new WpfMouseSimulator(_editor.TextWindowCanvas, () => _editor.ShouldBeRendering());
            _mouseSimulator.HandleMouseLeaveEvent();
        }

        private void mouseEvent(RiderRdiMouseEvent e)
        {
            // This is stored before the canvas check, so it updates even when nothing can be
            // simulated.
            LastMouseEvent = e;

            if (_editor.TextWindowCanvas == null)
            {
                return;
            }

            _mouseSimulator ??= new WpfMouseSimulator(_editor.TextWindowCanvas, () => _editor.ShouldBeRendering());
            _mouseSimulator.HandleMouseEvent(e);
        }

        public void Close()
        {
            EventRouter.UnsubscribeFrom<RiderRdiMouseEvent>(mouseEvent, _editor.TrackedEditor.EditorGuid);
            EventRouter.UnsubscribeFrom<RiderRdiMouseLeaveEvent>(mouseLeaveEvent, _editor.TrackedEditor.EditorGuid);

            _stopProcessing = true;
            // Waking a reader blocked in WaitOne lets it see the stop flag.
            _dataReadyEventWaitHandle.Set();
            // The join waits at most 500 ms, and a reader still running when the accessor is
            // disposed hits the ObjectDisposedException catch.
            _eventBackgroundThread.Join(500);
            _accessor.Dispose();
            _sharedMemory.Dispose();
        }

        public bool IsElementsUnderTheCursor<T>()
        {
            // Returns false if no mouse event has yet created the simulator, like the members
            // below, which return defaults.
            return _mouseSimulator?.IsElementsUnderTheCursor<T>() ?? false;
        }

        public LogicalElementNode GetRootNode()
        {
            return _mouseSimulator?.LogicalRootNode;
        }

        public bool IsMouseOver(System.Windows.UIElement uiElement)
        {
            return _mouseSimulator?.IsMouseOver(uiElement) ?? false;
        }

        public void EditorIsMovedToForeground()
        {
            // A fresh reader thread starts from the retained read offset.
            _stopProcessing = false;
            createAndStartBackgroundThread();
        }
        public void EditorIsMovedToBackground()
        {
            // Only the reader stops here; the mapping and subscriptions stay open for a later
            // restart.
            _stopProcessing = true;
            _dataReadyEventWaitHandle.Set();
            _eventBackgroundThread.Join(50);
        }
    }
}
