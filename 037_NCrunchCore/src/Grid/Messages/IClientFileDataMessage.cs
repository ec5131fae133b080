/*
 * File data a grid client sends: its kind, a stream to send, extra specialised bytes, an in-memory
 * flag, snapshot version and original client path. IsDiscarded is the only settable member.
 */
using System.IO;
using nCrunch.Common.IO;
using nCrunch.Core.Grid.Connectivity;

namespace nCrunch.Core.Grid.Messages
{
    public interface IClientFileDataMessage
    {
        FileDataMessageType MessageType { get; }
        Stream GetDataStreamForSending();
        byte[] GetSpecialisedData();
        bool StoreInMemory { get; }
        bool IsDiscarded { get; set; }
        int SnapshotVersion { get; }
        FilePath OriginalFilePathOnClient { get; }
    }
}
