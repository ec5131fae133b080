using System;
using System.IO;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core.Grid.Connectivity;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;

namespace nCrunch.Core.Grid.Messages
{
    /// <summary>
    /// A file sent to a grid node: the message travels first and the file's bytes follow it in
    /// chunks (see IClientFileDataMessage). The bytes are read from the client's file when sent.
    /// </summary>
    [Serializable]
    public abstract class ClientFileDataMessage : ClientMessage, IClientFileDataMessage
    {
        [NonSerialized]
        private bool _isDiscarded;

        protected ClientFileDataMessage(FilePath originalFilePathOnClient, int snapshotVersion, Hash hash)
        {
            OriginalFilePathOnClient = originalFilePathOnClient;
            SnapshotVersion = snapshotVersion;
            Hash = hash;
        }

        public abstract FileDataMessageType MessageType { get; }

        public FilePath OriginalFilePathOnClient { get; private set; }

        public int SnapshotVersion { get; private set; }

        public Hash Hash { get; private set; }

        public virtual bool StoreInMemory => false;

        public bool IsDiscarded
        {
            get { return _isDiscarded; }
            set { _isDiscarded = value; }
        }

        /// <summary>
        /// Opened so that the client's tools may go on writing the file meanwhile.
        /// </summary>
        public virtual Stream GetDataStreamForSending()
        {
            return new FileStream(OriginalFilePathOnClient.AbsolutePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        /// <summary>
        /// Data the receiver needs beside the file's bytes; none for plain files.
        /// </summary>
        public virtual byte[] GetSpecialisedData()
        {
            return null;
        }

        public override string ToString()
        {
            return GetType().Name + ":" + OriginalFilePathOnClient;
        }
    }

    [Serializable]
    public class ClientSnapshotMemberDataMessage : ClientFileDataMessage
    {
        public ClientSnapshotMemberDataMessage(FilePath originalFilePathOnClient, int snapshotVersion, Hash hash)
            : base(originalFilePathOnClient, snapshotVersion, hash)
        {
        }

        public override FileDataMessageType MessageType => FileDataMessageType.SnapshotMember;
    }

    [Serializable]
    public class ClientUpdatedSnapshotMemberDataMessage : ClientFileDataMessage
    {
        public ClientUpdatedSnapshotMemberDataMessage(FilePath originalFilePathOnClient, int snapshotVersion, Hash hash)
            : base(originalFilePathOnClient, snapshotVersion, hash)
        {
        }

        public override FileDataMessageType MessageType => FileDataMessageType.UpdatedSnapshotMember;
    }

    [Serializable]
    public class ClientAssemblyDataMessage : ClientFileDataMessage
    {
        public ClientAssemblyDataMessage(FilePath originalFilePathOnClient, int snapshotVersion, Hash hash)
            : base(originalFilePathOnClient, snapshotVersion, hash)
        {
        }

        public override FileDataMessageType MessageType => FileDataMessageType.Assembly;
    }

    /// <summary>
    /// A file of a NuGet package the node is missing; it belongs to no snapshot version.
    /// </summary>
    [Serializable]
    public class ClientNugetFileDataMessage : ClientFileDataMessage
    {
        public ClientNugetFileDataMessage(FilePath originalFilePathOnClient)
            : base(originalFilePathOnClient, 0, null)
        {
        }

        public override FileDataMessageType MessageType => FileDataMessageType.NugetFile;
    }

    /// <summary>
    /// A component member: read from its file, or sent from the content the client holds in
    /// memory (an unsaved editor buffer) with the encoding to store it in.
    /// </summary>
    [Serializable]
    public class ClientComponentMemberDataMessage : ClientFileDataMessage
    {
        private readonly byte[] _content;

        public ClientComponentMemberDataMessage(MemberId memberId, FilePath originalFilePathOnClient, int memberVersion, int snapshotVersion, Hash hash)
            : base(originalFilePathOnClient, snapshotVersion, hash)
        {
            MemberId = memberId;
            MemberVersion = memberVersion;
        }

        public ClientComponentMemberDataMessage(MemberId memberId, byte[] content, TextEncoding textEncoding, int memberVersion, int snapshotVersion, Hash hash)
            : base(null, snapshotVersion, hash)
        {
            MemberId = memberId;
            _content = content;
            TextEncoding = textEncoding;
            MemberVersion = memberVersion;
        }

        public override FileDataMessageType MessageType => FileDataMessageType.ComponentMember;

        public MemberId MemberId { get; private set; }

        public int MemberVersion { get; private set; }

        public TextEncoding TextEncoding { get; private set; }

        public override bool StoreInMemory => _content != null;

        public override Stream GetDataStreamForSending()
        {
            return _content != null ? new MemoryStream(_content, false) : base.GetDataStreamForSending();
        }

        /// <summary>
        /// The member id and version, which tell the receiver where the data belongs.
        /// </summary>
        public override byte[] GetSpecialisedData()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(MemberId.ToString());
                writer.Write(MemberVersion);
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
