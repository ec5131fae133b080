/*
 * Checks that comparing two code members built from different file ids gives results of opposite
 * sign in each direction, so the ordering is antisymmetric.
 */
using nCrunch.Client.Model;
using nCrunch.TestExecution;
using Xunit;

namespace nCrunch.Tests.Client
{
    public class ModelCodeMemberTests
    {
        [Fact]
        public void TwoDistinctCodeMembersCompareInOppositeDirections()
        {
            var first = new ModelCodeMember(null, new MemberId("Alpha.cs"));
            var second = new ModelCodeMember(null, new MemberId("Beta.cs"));

            Assert.Equal(-System.Math.Sign(second.CompareTo(first)), System.Math.Sign(first.CompareTo(second)));
        }
    }
}
