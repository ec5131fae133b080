using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace nCrunch.Client.UI.ContextualCommands
{
    /// <summary>
    /// Describes a context menu (or one of its items) before any WinForms control is built, so an
    /// equal menu can be fetched from the strip cache by its key.
    /// </summary>
    public class ContextMenuDescription
    {
        private readonly List<ContextMenuDescription> _subItems = new List<ContextMenuDescription>();

        public string Name { get; set; }
        public Image Image { get; set; }
        public EventHandler Click { get; set; }
        public bool HasEvent { get; set; }
        public object Tag { get; set; }
        public double ScalingFactor { get; set; }
        public double SystemDpi { get; set; }

        public IList<ContextMenuDescription> SubItems
        {
            get { return _subItems; }
        }

        public void AddToBeginning(ContextMenuDescription item)
        {
            _subItems.Insert(0, item);
        }

        public void AddToEnd(ContextMenuDescription item)
        {
            _subItems.Add(item);
        }

        public bool HasItem(string name)
        {
            return GetItem(name) != null;
        }

        public ContextMenuDescription GetItem(string name)
        {
            return _subItems.FirstOrDefault(i => i.Name == name);
        }

        /// <summary>
        /// The names of all items in order, nested items in brackets, with the scaling (which sets
        /// the first item's font). Tags and handlers are not part of it: they are refitted on a
        /// cached strip.
        /// </summary>
        public string Key
        {
            get
            {
                var key = new StringBuilder();
                appendKey(key);
                return key.ToString();
            }
        }

        private void appendKey(StringBuilder key)
        {
            key.Append(Name).Append('|').Append(HasEvent).Append('|').Append(ScalingFactor).Append('|').Append(SystemDpi);

            if (_subItems.Count == 0)
                return;

            key.Append('[');
            foreach (var subItem in _subItems)
            {
                subItem.appendKey(key);
                key.Append(';');
            }
            key.Append(']');
        }
    }
}
