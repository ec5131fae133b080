/*
 * Builds an enumerable list of KeyBinding records from an XML element, with one record for each
 * descendant named KeyBinding at any depth. Each attribute is read by local name, so namespace
 * prefixes do not affect the match. A missing attribute becomes an empty string through
 * AttributeWithName, so no property is left null.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
  public class KeyBindings : IEnumerable<KeyBinding>
  {
    private readonly List<KeyBinding> _keyBindings;

    public KeyBindings( XElement keyBindings )
    {
      _keyBindings = new List<KeyBinding>();
      foreach ( XElement binding in keyBindings.DescendantsWithName( "KeyBinding" ) )
      {
        _keyBindings.Add( new KeyBinding
        {
          Id = binding.AttributeWithName( "id" ),
          Guid = binding.AttributeWithName( "guid" ),
          Editor = binding.AttributeWithName( "editor" ),
          Modifier1 = binding.AttributeWithName( "mod1" ),
          Key1 = binding.AttributeWithName( "key1" ),
          Modifier2 = binding.AttributeWithName( "mod2" ),
          Key2 = binding.AttributeWithName( "key2" ),
        } );
      }
    }

    public IEnumerator<KeyBinding> GetEnumerator()
    {
      return _keyBindings.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
