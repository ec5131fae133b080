/*
 * Base for one file in a snapshot. It holds an id, a path, a client-side path, a text encoding, a
 * hash, a version counter and, optionally, in-memory content. When content is null the file on
 * disk stands in for it: EnsureContentIsLoaded reads that file, and WriteToFile copies it. To
 * serialize, a subclass writes a boolean marker and its own fields, then calls the base to write
 * the version, encoding, id, hash, path and client path. The static Deserialize reads the marker,
 * lets the matching subclass read its fields, then reads the base fields in that same order.
 * Content itself is never serialized.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.Buffering;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.TestExecution;

namespace nCrunch.Core.ProjectItems
{
    public abstract class SnapshotComponentMember
    {
        public abstract SnapshotComponentMember Clone();

        /// <summary>
        /// Raised by one in doIntroduceVersionedContent. SetContentWithVersion and Deserialize set
        /// it directly.
        /// </summary>
        protected int _version = 0;
        private MemberId _id;
        private string _content;
        private FilePath _filePath;

        public SnapshotComponentMember(MemberId id, FilePath filePath)
        {
            _id = id;
            // The client path starts equal to the path; the FilePath setter later changes only
            // _filePath.
            _filePath = FilePathOnClient = filePath;
        }

        protected SnapshotComponentMember()
        {
        }

        public static SnapshotComponentMember Deserialize(DeserializationContext context)
        {
            SnapshotComponentMember result;
			
            // True means CodeMember, which reads its line count before the base fields below.
            if (context.Reader.ReadBoolean())
                result = CodeMember.Deserialize(context);
            else
                result = ContentMember.ConstructForDeserializationOnly(context.Reader);

            // The order must mirror Serialize exactly.
            result._version = context.Reader.ReadInt32();
			result.TextEncoding = context.Serializer.Deserialize<TextEncoding>(context);
            result._id = context.Serializer.Deserialize<MemberId>(context);
            result.Hash = context.Serializer.Deserialize<Hash>(context);
            result._filePath = context.Serializer.Deserialize<FilePath>(context);
            result.FilePathOnClient = context.Serializer.Deserialize<FilePath>(context);

            return result;
        }

        public virtual void Serialize(SerializationContext context)
        {
            context.Writer.Write(_version);
			context.Serializer.Serialize(context, TextEncoding);
            context.Serializer.Serialize(context, _id);
            context.Serializer.Serialize(context, Hash);
            context.Serializer.Serialize(context, _filePath);
            context.Serializer.Serialize(context, FilePathOnClient);
        }

        public MemberId Id
        {
            get { return _id; }
        }

        public Hash Hash { get; set; }

        public string Content
        {
            get { return _content; }
        }

        public int Version
        {
            get { return _version; }
        }

        public FilePath FilePath
        {
            get
            {
                return _filePath;
            }
            set
            {
                _filePath = value;
            }
        }

        public FilePath FilePathOnClient { get; set; }

        public TextEncoding TextEncoding { get; set; }

        public virtual void SetContentWithVersion(string content, int version, Hash hash)
        {
            _content = content;
            // The version is taken as given rather than incremented, and the hash is assumed to
            // match the content.
            _version = version;
            Hash = hash;
        }

        public void EnsureContentIsLoaded()
        {
            // Loads only when nothing is in memory and the file exists; a missing file leaves
            // Content null. The encoding is detected from the raw bytes, and the string excludes
            // the preamble.
            if (Content == null && FilePath.Exists())
            {
                var rawContent = FilePath.ReadContentAsBinary(false);
                TextEncoding = TextEncoding.Detect(rawContent);
                _content = TextEncoding.GetStringDiscardingPreamble(rawContent);
            }
        }

        public void WriteToFile(FilePath fileToWriteTo)
        {
            // With no in-memory content the file is copied byte for byte, waiting on file locks
            // when the policy says so. If the source is missing, nothing is written.
            if (_content == null)
            {
                if (FilePath.Exists())
                {
                    // The destination is made writable first so the copy can overwrite it.
                    fileToWriteTo.EnsureIsNotReadOnly();
                    FilePath.CopyTo(fileToWriteTo, ServiceLocator.Get<SnapshotFileCopyPolicy>().WaitForFileLocks);
                }

                return;
            }

            // Writes the preamble back, so a later EnsureContentIsLoaded detects the same encoding
            // and strips it again.
            fileToWriteTo.WriteContent(TextEncoding.ContentEncoding.GetBytesWithPreamble(Content));
        }

        /// <summary>
        /// The hash is copied with the content, so a clone compares and serializes like the original.
        /// </summary>
        protected void cloneMemberFields(SnapshotComponentMember member)
        {
            member._content = _content;
            member.Hash = Hash;
            member._filePath = _filePath;
            member.FilePathOnClient = FilePathOnClient;
            member._id = _id;
            member._version = _version;
            member.TextEncoding = TextEncoding;
        }

        protected void doIntroduceVersionedContent(string content, Hash hash)
        {
            _content = content;
            Hash = hash;
            // Each call moves the version up by one; for example, version 3 becomes 4.
            _version++;
        }
    }
}
