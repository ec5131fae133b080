/*
 * xunit.v3 tests: Passes carries two traits, Fails expects 5 from 2 + 2, and both Increments rows
 * pass.
 */
using Xunit;

namespace XUnit3Sample
{
    public class SampleTests
    {
        [Fact, Trait("Category", "Fast"), Trait("Owner", "Sam")]
        public void Passes() => Assert.Equal(4, 2 + 2);

        [Fact]
        public void Fails() => Assert.Equal(5, 2 + 2);

        [Theory]
        [InlineData(1, 2)]
        [InlineData(2, 3)]
        public void Increments(int value, int expected) => Assert.Equal(expected, value + 1);
    }
}
