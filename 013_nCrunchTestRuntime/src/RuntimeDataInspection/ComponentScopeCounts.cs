/*
 * Converts a map from component mapping id to scope count to and from a comma-separated text of
 * "key:value" pairs, and finds the largest id in it. Decode parses the text into a new dictionary
 * and wraps it, while Encode writes the held dictionary's pairs back in its enumeration order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace nCrunch.TestRuntime.RuntimeDataInspection
{
  [RuntimeSerializable]
  public class ComponentScopeCounts
  {
    public ComponentScopeCounts(Dictionary<int, int> scopeCountByComponentMappingId)
    {
      ScopeCountByComponentMappingId = scopeCountByComponentMappingId;
    }

    public ComponentScopeCounts()
    {
    }

    /// <summary>
    /// For example, "3:5,7:2" decodes to {3→5, 7→2}. A repeated key makes Add throw, and an empty
    /// string yields one empty piece that int.Parse rejects.
    /// </summary>
    public static ComponentScopeCounts Decode(string value)
    {
      var scopeCounts = new Dictionary<int, int>();

      foreach (var keyValueString in value.Split(','))
      {
        var keyAndValue = keyValueString.Split(':');
        var key = int.Parse(keyAndValue[0]);
        var val = int.Parse(keyAndValue[1]);
        scopeCounts.Add(key, val);
      }

      return new ComponentScopeCounts(scopeCounts);
    }

    public Dictionary<int, int> ScopeCountByComponentMappingId { get; private set; }

    public int GetHighestComponentMappingId()
    {
      // Starting at zero means an empty map, or one holding only negative ids, reports 0.
      int highestComponentMappingId = 0;

      foreach (var pair in ScopeCountByComponentMappingId.Keys)
      {
        if (pair > highestComponentMappingId)
          highestComponentMappingId = pair;
      }

      return highestComponentMappingId;
    }

    public string Encode()
    {
      var encodedComponentCountValue = new StringBuilder();
      bool isFirst = true;
      foreach (var pair in ScopeCountByComponentMappingId)
      {
        if (isFirst)
          isFirst = false;
        else
          encodedComponentCountValue.Append(",");

        // For example, {3→5, 7→2} encodes as "3:5,7:2", the form Decode reads back.
        encodedComponentCountValue.Append(pair.Key.ToString() + ":" + pair.Value.ToString());
      }
      return encodedComponentCountValue.ToString();
    }
  }
}
