/*
 * Declares a menu command whose display text can be read and changed.
 */
namespace nCrunch.VSAddIn.Menu
{
  public interface INCrunchMenuCommand
  {
    string Text { get; set; }
  }
}
