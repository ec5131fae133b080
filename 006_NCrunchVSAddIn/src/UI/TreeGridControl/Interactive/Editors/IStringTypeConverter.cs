/*
 * Declares checking a string for validity and converting it to an object.
 */
namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
  public interface IStringTypeConverter
  {
    bool IsValid( string str );
    object Convert( string str );
  }
}
