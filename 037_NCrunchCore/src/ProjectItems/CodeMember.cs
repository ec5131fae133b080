/*
 * Represents a code file in a snapshot, adding a line count, a line tracker and lazily parsed
 * inline directives to the base member. Its serialized form starts with a true marker that
 * SnapshotComponentMember.Deserialize uses to pick this class, then the line count, then the base
 * fields. Every content change drops the cached directives, so they are parsed again from the new
 * content on the next access.
 */
using nCrunch.Common.IO;
using nCrunch.Compiler.InlineDirectives;
using nCrunch.Core.ChangeTracking;
using nCrunch.Common;
using nCrunch.Common.Serialization;
using nCrunch.TestExecution;

namespace nCrunch.Core.ProjectItems
{
    public class CodeMember : SnapshotComponentMember
    {
        /// <summary>
        /// Clone copies this reference, so a clone and its source share one tracker and both see
        /// any map introduced later.
        /// </summary>
        private DocumentLineTracker _lineTracker = new DocumentLineTracker();
        private ParsedInlineDirectives _instrumentationDirectives;
        private int _numberOfLinesInContent;

        public CodeMember(MemberId id, FilePath filePath)
            : base(id, filePath)
        {
        }

        private CodeMember()
        {
        }

        /// <summary>
        /// The marker has already been read by the base Deserialize, which reads the base fields
        /// after this returns. The tracker is new and the directives are parsed on demand.
        /// </summary>
        public static CodeMember Deserialize(DeserializationContext context)
        {
            var result = new CodeMember();
            result._numberOfLinesInContent = context.Reader.ReadInt32();
            return result;
        }

        public override void Serialize(SerializationContext context)
        {
            // The true marker must come before the line count, because the reader dispatches on it
            // first.
            context.Writer.Write(true);
            context.Writer.Write(_numberOfLinesInContent);

            base.Serialize(context);
        }

        public DocumentLineTracker LineTracker
        {
            get { return _lineTracker; }
        }

        public ParsedInlineDirectives InstrumentationDirectives
        {
            get
            {
                // Parsed from Content on first use and cached until the content is replaced.
                if (_instrumentationDirectives == null)
                    _instrumentationDirectives = new ParsedInlineDirectives(Content);

                return _instrumentationDirectives;
            }
        }

        public void IntroduceVersionedContent(string content, DocumentLineMap mapFromPreviousVersion)
        {
            _instrumentationDirectives = null;

            // Hashes the new content with its content encoding and raises the version by one.
            doIntroduceVersionedContent(content, new Hash(content, TextEncoding.ContentEncoding));
            
            _numberOfLinesInContent = content.GetLineCount();

            // The map is handed to the tracker only after the new content and line count are in
            // place.
            LineTracker.IntroduceNewMap(mapFromPreviousVersion);
        }

        public override void SetContentWithVersion(string content, int version, Hash hash)
        {
            base.SetContentWithVersion(content, version, hash);

            _instrumentationDirectives = null;

            _numberOfLinesInContent = content.GetLineCount();
        }

        public override SnapshotComponentMember Clone()
        {
            // Directives are left null on the clone and are parsed again from the copied content
            // when first needed.
            var result = new CodeMember(Id, FilePath)
            {
                _lineTracker = _lineTracker,
                _numberOfLinesInContent = _numberOfLinesInContent
            };

            cloneMemberFields(result);

            return result;
        }

        public int NumberOfLinesInContent
        {
            get { return _numberOfLinesInContent; }
        }
    }
}
