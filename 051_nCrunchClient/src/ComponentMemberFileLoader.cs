using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Core.ProjectItems;

namespace nCrunch.Client
{
    /// <summary>
    /// Reads a member's file from disk and takes it into the member when its hash differs from the
    /// one the member holds. Code members keep their text in memory (their line tracker maps the
    /// old lines to the new ones); content members stay on file and are copied from there.
    /// </summary>
    public class ComponentMemberFileLoader : IComponentMemberFileLoader
    {
        public bool LoadMemberContentIfChanged(SnapshotComponentMember member)
        {
            if (!member.FilePath.Exists())
                return false;

            var rawContent = member.FilePath.ReadContentAsBinary(true);

            var codeMember = member as CodeMember;
            if (codeMember == null)
            {
                var fileHash = new Hash(rawContent);
                if (member.Hash == fileHash)
                    return false;

                member.SetContentWithVersion(null, member.Version + 1, fileHash);
                return true;
            }

            if (codeMember.TextEncoding == null)
                codeMember.TextEncoding = TextEncoding.Detect(rawContent);

            var content = codeMember.TextEncoding.GetStringDiscardingPreamble(rawContent);
            var hash = new Hash(content, codeMember.TextEncoding.ContentEncoding);
            if (codeMember.Hash == hash && codeMember.Content != null)
                return false;

            if (codeMember.Content == null)
                codeMember.SetContentWithVersion(content, codeMember.Version + 1, hash);
            else
                codeMember.IntroduceVersionedContent(content, LineMapGenerator.GenerateMapFromTextLineChanges(codeMember.Content, content));

            return true;
        }
    }
}
