/*
 * Callback contract through which a listener is handed logged data as LogDataChunk values.
 */
namespace nCrunch.Common.Logging
{
    public interface ISharedMemoryLogListener
    {
        void DataLogged(LogDataChunk chunk);
    }
}
