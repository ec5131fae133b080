/*
 * Enumerates three tree node kinds (all solutions, solution, project) with fixed values 0 to 2.
 */
namespace NCrunch.VSAddIn.UI.ConfigTree
{
    public enum ConfigNodeImage
    {
        AllSolutions = 0,
        Solution = 1,
        Project = 2
    }
}
