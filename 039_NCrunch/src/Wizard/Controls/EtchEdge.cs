/*
 * Names two edges, top and bottom, with implicit values 0 and 1.
 */
namespace Wizard.Controls
{
    public enum EtchEdge
    {
        Top,
        Bottom
    }
}
