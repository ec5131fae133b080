/*
 * Checks that a ContentMember given versioned content, with a UTF-8 hash of its text, keeps that
 * Hash on its clone.
 */
using System.Text;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;
using Xunit;

namespace nCrunch.Tests.Core
{
    public class ProjectItemTests
    {
        [Fact]
        public void AClonedMemberKeepsTheHashOfItsContent()
        {
            var member = new ContentMember(new MemberId("Sample.txt"), FilePath.FromAbsolutePath("/src/Sample.txt"));
            member.IntroduceVersionedContent("text", new Hash("text", Encoding.UTF8));

            Assert.Equal(member.Hash, member.Clone().Hash);
        }
    }
}
