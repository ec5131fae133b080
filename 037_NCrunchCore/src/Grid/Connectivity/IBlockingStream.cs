/*
 * A minimal readable stream: check for available data, read into a buffer slice, flush and close.
 */
namespace nCrunch.Core.Grid.Connectivity
{
    public interface IBlockingStream
    {
        bool DataAvailable { get; }
        int Read(byte[] buffer, int offset, int count);
        bool CanRead { get; }
        void Close();
        void Flush();
    }
}
