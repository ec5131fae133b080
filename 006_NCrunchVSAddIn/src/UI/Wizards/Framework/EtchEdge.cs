/*
 * Identifies a top or bottom edge, with explicit values zero and one.
 */
namespace nCrunch.VSAddIn.UI.Wizards.Framework
{
  public enum EtchEdge : int
  {
    Top = 0,
    Bottom = 1,
  }
}
