/*
 * Selects whether an etched line is drawn along the top edge or the bottom edge.
 */
namespace nCrunch.VSAddIn.UI.Wizards.Framework
{
    public enum EtchEdge
    {
        Top,
        Bottom
    }
}
