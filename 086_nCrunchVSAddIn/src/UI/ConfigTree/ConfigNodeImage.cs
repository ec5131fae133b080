/*
 * Lists image kinds for configuration tree nodes: all solutions, solution and project.
 */
namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public enum ConfigNodeImage
    {
        AllSolutions = 0,
        Solution = 1,
        Project = 2
    }
}
