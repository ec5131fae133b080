/*
 * Turns each Bind element under the given Keys element into a KeyBinding by copying seven
 * attributes, in document order. Button.KeyBinding searches this list by Id with SingleOrDefault,
 * so two bindings that share an Id make that lookup throw.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
    public class KeyBindings : IEnumerable<KeyBinding>
    {
        private readonly List<KeyBinding> _keyBindings;

        public KeyBindings(XElement keyBindings)
        {
            this._keyBindings = new List<KeyBinding>();

            foreach (XElement menu in keyBindings.DescendantsWithName("Bind"))
            {
                // Attributes are copied as plain strings with no checks; the GUID text is not
                // parsed here.
                this._keyBindings.Add(new KeyBinding
                {
                    Id = menu.AttributeWithName("ID"),
                    Guid = menu.AttributeWithName("GUID"),
                    Editor = menu.AttributeWithName("Editor"),
                    Modifier1 = menu.AttributeWithName("Modifier1"),
                    Key1 = menu.AttributeWithName("Key1"),
                    Modifier2 = menu.AttributeWithName("Modifier2"),
                    Key2 = menu.AttributeWithName("Key2")
                });
            }
        }

        public IEnumerator<KeyBinding> GetEnumerator() => this._keyBindings.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
