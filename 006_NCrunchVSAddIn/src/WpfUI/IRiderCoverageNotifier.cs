/*
 * Declares a notification that carries a single line number.
 */
namespace nCrunch.VSAddIn.WpfUI
{
  public interface IRiderCoverageNotifier
  {
    void Notify( int line );
  }
}
