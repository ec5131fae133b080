/*
 * Wraps one menu XML element, reading its parent reference once and taking its groups from the
 * shared command structure.
 */
using System.Linq;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
  public class Menu : BaseMenuItem
  {
    public Menu( XElement menu, CommandsMenuStructure commandsMenuStructure )
      : base( menu, commandsMenuStructure )
    {
      Parent = new ParentMenuItem( menu );
    }

    public ParentMenuItem Parent { get; }
    /// <summary>
    /// Recomputed on every read by keeping only the groups whose parent id equals this menu's Id.
    /// </summary>
    public Groups Groups => new Groups( CommandsMenuStructure.Commands.Groups.Where( g => g.Parent.Id.Equals( Id ) ) );
  }
}
