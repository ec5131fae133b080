/*
 * Scope a grid server applies to: this computer, this solution, or both.
 */
namespace nCrunch.Client.Grid
{
    public enum GridServerAppliesTo
    {
        ThisComputer,
        ThisSolution,
        ThisComputerAndThisSolution
    }
}
