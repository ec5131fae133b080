/*
 * Empty class with no members; its instances carry no data and can be told apart only by type or
 * reference.
 */
namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class ConnectingLineTag
    {
    }
}
