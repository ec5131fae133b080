/*
 * Three facts on Calculator.Add; FailsOnPurpose expects 6 from 2 + 3 and so fails.
 */
using Xunit;

namespace Library.Tests
{
    public class CalculatorTests
    {
        [Fact]
        public void AddsTwoNumbers() => Assert.Equal(5, Calculator.Add(2, 3));

        [Fact]
        public void AddsANegativeNumber() => Assert.Equal(-1, Calculator.Add(2, -3));

        [Fact]
        public void FailsOnPurpose() => Assert.Equal(6, Calculator.Add(2, 3));
    }
}
