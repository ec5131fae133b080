/*
 * Hands rendered bitmaps from this process to a reader in another process through a named
 * memory-mapped file. Callers post the latest image, or a request for no image, under _dataLock
 * and signal an AutoResetEvent. A background thread takes only the most recent pending request and
 * writes it, so requests that arrive faster than it writes collapse into one. The mapping starts
 * with an int header that writer and reader use to coordinate, and each finished write bumps the
 * counter and signals a named wait handle. When an image outgrows the mapping, a larger one is
 * created under a new name and announced in the old header.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
using nCrunch.Common;
using nCrunch.VSAddIn;

namespace nCrunch.RiderIntegration.Editor.Rdi;

public class SharedMemoryWriter
{
    private readonly object _dataLock = new();
    private readonly object _lifecycleLock = new();

    private readonly AutoResetEvent _dataAvailable = new(false);

    private volatile BitmapByteArray _image;
    private volatile byte[] _secondaryPayload;
    private volatile bool _stopProcessing;
    /// <summary>
    /// Pending request: null means nothing is queued, true means an image to write, false means
    /// mark no image available.
    /// </summary>
    private bool? _imageAvailable;
    private Thread _processingThread;
    private bool _closed;

    private MemoryMappedFile _memoryMappedFile;
    private MemoryMappedViewAccessor _accessor;
    private int _writeCounter = 0;
    /// <summary>
    /// Header layout in bytes: write counter 0, reading flag 4, writing flag 8, desired buffer size
    /// 12, new buffer counter 16, desired buffer accepted 20, image available 24, width 28, height
    /// 32, bitmap size 36, bitmap bytes from 40.
    /// </summary>
    private const int _memoryMapWriteIntCounter = 0;
    private const int _memoryMapReadingFlag = 0 + sizeof(int);
    private const int _memoryMapWritingFlag = _memoryMapReadingFlag + sizeof(int);
    private const int _memoryMapDesiredBufferSize = _memoryMapWritingFlag + sizeof(int);
    private const int _memoryMapNewBufferCounter = _memoryMapDesiredBufferSize + sizeof(int);
    private const int _memoryMapDesiredBufferAccepted = _memoryMapNewBufferCounter + sizeof(int);
    private const int _memoryMapImageAvailable = _memoryMapDesiredBufferAccepted + sizeof(int);
    private const int _memoryMapWidthIntIndex = _memoryMapImageAvailable + sizeof(int);
    private const int _memoryMapHeightIntIndex = _memoryMapWidthIntIndex + sizeof(int);
    private const int _memoryMapBitmapSizeIntIndex = _memoryMapHeightIntIndex + sizeof(int);
    private const int _memoryBitmapIntIndex = _memoryMapBitmapSizeIntIndex + sizeof(int);
    private readonly EventWaitHandle _dataReadyEventWaitHandle;
    private int _currentCapacity;
    private int _bufferCounter;
    private readonly string _name;
        
    public SharedMemoryWriter(string name, int capacity)
    {
        _name = name;
        // Auto-reset named handle that another process can open by the same name; it is set after
        // every finished write.
        _dataReadyEventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, _name + "-EventWaitHandle", out _);
        initializeMemoryMap(_name, capacity, 0);
        _processingThread = new Thread(processData) { Priority = ThreadPriority.AboveNormal, IsBackground = true};
        _processingThread.Start();
    }

    private void initializeMemoryMap(string name, int capacity, int bufferCounter)
    {
        _bufferCounter = bufferCounter;
        _currentCapacity = capacity;
        // Capacity and buffer counter are part of the mapping name, so each resize opens a
        // distinct mapping; the new header gets its size and counter while the writing flag is up.
        _memoryMappedFile = MemoryMappedFile.CreateOrOpen(
            $@"{name}-image-buffer-{bufferCounter}-{_currentCapacity}",
            _currentCapacity);
            
        _accessor = _memoryMappedFile.CreateViewAccessor();
        markAsWriting();
        _accessor.Write(_memoryMapDesiredBufferSize, _currentCapacity);
        _accessor.Write(_memoryMapNewBufferCounter, bufferCounter);
        _accessor.Write(_memoryMapWritingFlag, 0);
    }

    public void PauseProcessing()
    {
        lock (_lifecycleLock)
        {
            if (_closed)
            {
                return;
            }

            terminateBackgroundThread();
        }
    }

    public void ResumeProcessing()
    {
        lock (_lifecycleLock)
        {
            if (_closed || _processingThread != null)
            {
                return;
            }

            _stopProcessing = false;
            _processingThread = new Thread(processData) { Priority = ThreadPriority.AboveNormal, IsBackground = true };
            _processingThread.Start();
        }
    }

    private void processData()
    {
        ErrorHandler.DoWithErrorHandling(() =>
        {
            while (!_stopProcessing)
            {
                _dataAvailable.WaitOne();
                if (_stopProcessing)
                    break;

                BitmapByteArray image;
                byte[] secondaryPayload;
                bool? imageAvailable;
                        
                lock (_dataLock)
                {
                    // Snapshot and clear the pending fields together under the lock, so a request
                    // posted during the write below waits for the next round.
                    image = _image?.DeepClone();
                    secondaryPayload = _secondaryPayload?.ToArray();
                    imageAvailable = _imageAvailable;

                    _image = null;
                    _secondaryPayload = null;
                    _imageAvailable = null;
                }

                // A wake-up with nothing pending, such as a second Set after the fields were
                // already taken, writes nothing.
                if (!imageAvailable.HasValue)
                    continue;

                if (image != null && imageAvailable.Value)
                    writeImageInBackgroundThread(image, secondaryPayload, _accessor);
                else
                    writeImageInBackgroundThread(null, null, _accessor);
            }
        });
    }

    private void terminateBackgroundThread()
    {
        _stopProcessing = true;
        _dataAvailable.Set();
                
        // Join waits in rounds of 20 ms, the value of that constant, and re-signals after each
        // round until the thread exits.
        while (_processingThread?.Join(_memoryMapDesiredBufferAccepted) == false)
            _dataAvailable.Set();// in case writing thread has resumed waiting on the sync object before it is notified it's terminating

        _processingThread = null;
    }

    private void cleanUp()
    {
        _memoryMappedFile.Dispose();
        _accessor.Dispose();
        _dataReadyEventWaitHandle.Close();
        _dataReadyEventWaitHandle.Dispose();
        _dataAvailable.Close();
    }
        
    public void WriteImage(BitmapByteArray image, byte[] secondaryPayload)
    {
        lock (_lifecycleLock)
        {
            if (_closed)
            {
                return;
            }

            lock (_dataLock)
            {
                _image = image;
                _secondaryPayload = secondaryPayload;
                _imageAvailable = true;
            }

            _dataAvailable.Set();
        }
    }

    private void writeImageInBackgroundThread(BitmapByteArray image, byte[] secondaryPayload, MemoryMappedViewAccessor accessor)
    {
        ErrorHandler.DoWithErrorHandling(() =>
        {
            // Reading is checked both before and after raising the writing flag, so a reader that
            // began just before the flag went up finishes first; a timed-out wait drops this
            // write.
            if (!waitUntilNotReading())
            {
                return;
            }

            markAsWriting();

            if (!waitUntilNotReading())
            {
                return;
            }

            if (image == null)
            {
                // We should synchronize all the vars after we have changed it 
                Thread.MemoryBarrier();
                accessor.Write(_memoryMapImageAvailable, 0);
                markAsDoneWriting();
                return;
            }

            // Example: a 1,000,000-byte image with a 100-byte payload against 500,000 capacity
            // gives 1,000,144 > 500,000, so the new capacity is 1,000,000 + 100 + 40 + 1000 =
            // 1,001,140.
            if (image.Size + secondaryPayload.Length + _memoryBitmapIntIndex + sizeof(int) > _currentCapacity)
            {
                _currentCapacity = image.Size + secondaryPayload.Length + _memoryBitmapIntIndex + 1000;

                var oldFile = _memoryMappedFile;
                // _accessor now points at the new mapping, so the recursive call writes the image
                // there while the accessor parameter still holds the old view.
                initializeMemoryMap(_name, _currentCapacity, ++_bufferCounter);
                writeImageInBackgroundThread(image, secondaryPayload, _accessor);

                // The old header then announces the new size and counter, clears the accepted and
                // image-available fields, bumps the counter and drops the writing flag before the
                // old view and file are disposed.
                accessor.Write(_memoryMapDesiredBufferSize, _currentCapacity);
                accessor.Write(_memoryMapNewBufferCounter, _bufferCounter);
                accessor.Write(_memoryMapDesiredBufferAccepted, 0);
                accessor.Write(_memoryMapImageAvailable, 0);
                accessor.Write(_memoryMapWriteIntCounter, ++_writeCounter);
                    
                Thread.MemoryBarrier();
                    
                accessor.Write(_memoryMapWritingFlag, 0);
                _dataReadyEventWaitHandle.Set();
                accessor.Dispose();
                oldFile.Dispose();
                return;
            }

            accessor.Write(_memoryMapWidthIntIndex, image.Width);
            accessor.Write(_memoryMapHeightIntIndex, image.Height);
            accessor.Write(_memoryMapBitmapSizeIntIndex, image.Size);
            // Dimensions and size are written before image available goes to 1. The bitmap
            // follows, then the payload length at 44 + size and the payload bytes at 48 + size.
            Thread.MemoryBarrier();
            accessor.Write(_memoryMapImageAvailable, 1);
            accessor.WriteArray(_memoryBitmapIntIndex, image.Bytes, 0, image.Size);

            var offset = _memoryBitmapIntIndex + image.Size + sizeof(int);
            accessor.Write(offset + 0, secondaryPayload.Length);
            accessor.WriteArray(offset + 4, secondaryPayload, 0, secondaryPayload.Length);

            markAsDoneWriting();
        });
    }

    private void markAsWriting()
    {
        Thread.MemoryBarrier();
        _accessor.Write(_memoryMapWritingFlag, 1);
        Thread.MemoryBarrier();
    }

    private void markAsDoneWriting()
    {
        Thread.MemoryBarrier();
        // The counter is bumped before the writing flag drops and the handle is set, so the new
        // value is already in place when the write is signalled.
        _accessor.Write(_memoryMapWriteIntCounter, ++_writeCounter);
        Thread.MemoryBarrier();
        _accessor.Write(_memoryMapWritingFlag, 0);
        Thread.MemoryBarrier();
        _dataReadyEventWaitHandle.Set();
    }

    private bool waitUntilNotReading()
    {
        var startingTicks = Environment.TickCount;

        // Polls every 10 ms; after 8000 ms it clears the reading flag itself and returns false.
        while (isReading())
        {
            var ticksSinceStart = Environment.TickCount - startingTicks;
            if (ticksSinceStart >= 8000)
            {
                // assume the client has crashed, reset the reading flag
                _accessor.Write(_memoryMapReadingFlag, 0);
                return false;
            }

            Thread.Sleep(10);
        }

        return true;
    }

    private bool isReading()
    {
        var readingFlag = _accessor.ReadInt32(_memoryMapReadingFlag);
        var isReading = readingFlag == 1;
        return isReading;
    }

    public void Close()
    {
        lock (_lifecycleLock)
        {
            // Every public entry point checks _closed under _lifecycleLock, so after Close nothing
            // more is queued, and the thread is joined before the mapping and handles are
            // disposed.
            if (_closed)
            {
                return;
            }

            _closed = true;
            terminateBackgroundThread();
            cleanUp();
        }
    }

    public void WriteNoImage()
    {
        lock (_lifecycleLock)
        {
            if (_closed)
            {
                return;
            }

            lock (_dataLock)
            {
                _image = null;
                _secondaryPayload = null;
                // Queues a clear request, which processData turns into image available 0 in the
                // header.
                _imageAvailable = false;
            }

            _dataAvailable.Set();
        }
    }
}
