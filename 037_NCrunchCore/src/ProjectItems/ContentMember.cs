/*
 * Represents a non-code file in a snapshot. It uses the base member's content, hash and version
 * handling, and the caller supplies the hash. Its serialized form starts with a false marker that
 * tells SnapshotComponentMember.Deserialize to create this class.
 */
using nCrunch.Common;
using nCrunch.Common.Buffering;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.TestExecution;

namespace nCrunch.Core.ProjectItems
{
    [System.Serializable]
    public class ContentMember : SnapshotComponentMember
    {
        public ContentMember(MemberId id, FilePath filePath)
            : base(id, filePath)
        {
        }

        /// <summary>
        /// Returns an empty instance; SnapshotComponentMember.Deserialize then sets every base
        /// field.
        /// </summary>
        public static ContentMember ConstructForDeserializationOnly(BufferReader reader)
        {
            return new ContentMember();
        }

        private ContentMember()
        {
        }

        public override void Serialize(SerializationContext context)
        {
            // The false marker selects ContentMember when the data is read back.
            context.Writer.Write(false);

            base.Serialize(context);
        }

        public void IntroduceVersionedContent(string content, Hash hash)
        {
            // Stores the caller's hash without checking it against the content, and raises the
            // version by one.
            doIntroduceVersionedContent(content, hash);
        }

        public bool IsContentItemInBuild { get; set; }
        
        public override SnapshotComponentMember Clone()
        {
            var result = new ContentMember(Id, FilePath);

            cloneMemberFields(result);
            // cloneMemberFields covers only the base fields, so this flag must be copied here.
            result.IsContentItemInBuild = IsContentItemInBuild;

            return result;
        }
    }
}
