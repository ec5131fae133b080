/*
 * Explicit integer values for the three configuration tree node kinds, starting at zero.
 */
namespace nCrunch.VSAddIn.UI.ConfigTree
{
  public enum ConfigNodeImage : int
  {
    AllSolutions = 0,
    Solution = 1,
    Project = 2,
  }
}
