/*
 * Holds two line counts, covered and compiled, for solution coverage.
 */
namespace NCrunch.Console
{
    public class ConsoleReturnSolutionCoverage
    {
        public int CoveredLines { get; set; }
        public int CompiledLines { get; set; }
    }
}
