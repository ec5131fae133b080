/*
 * Handles file data arriving from a remote grid address. It supplies a download location, then
 * receives either a completion call with an in-memory byte array or a failure call.
 */
using nCrunch.Common.IO;
using nCrunch.Core.Grid.Messages;

namespace nCrunch.Core.Grid.Connectivity
{
    public interface IReceivedFileDataHandler
    {
        FilePath GetFileDownloadLocation(IClientFileDataMessage message, GridAddress remoteAddress);
        void FileDownloadCompleted(IClientFileDataMessage message, byte[] dataInMemory, GridAddress remoteAddress);
        void FileDownloadFailed(IClientFileDataMessage message, GridAddress remoteAddress);
    }
}
