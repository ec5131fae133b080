/*
 * Gathers description-and-command pairs, in the order they are added, as the specification of a
 * context menu.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace nCrunch.Client.UI.ContextualCommands
{
    public partial class ContextMenuSpecification
    {
        public ContextMenuSpecification()
        {
        }

        public void AddItem(string itemDescription, IContextualCommand command)
        {
            // No duplicate check is made, so the same description or command can be added more
            // than once.
            m_Items.Add(new Item(itemDescription, command));
        }

        public ContextMenuStrip CreateMenu()
        {
            return null;
        }

        private sealed partial class Item
        {
            private string m_ItemDescription;
            private IContextualCommand m_Command;

            public Item(string itemDescription, IContextualCommand command)
            {
                ThrowIfNull(itemDescription);
                ThrowIfNull(command);
                m_ItemDescription = itemDescription;
                m_Command = command;
            }
        }

        /// <summary>
        /// Created with the instance, so AddItem needs no prior setup.
        /// </summary>
        private IList<Item> m_Items = new List<Item>();
    }
}
