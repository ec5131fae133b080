/*
 * Declares callbacks for file data arriving from a remote grid address: picking a download
 * location, and reporting completion with in-memory bytes or failure.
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
