/*
 * Holds one load failure message for a component, and ToString returns it unchanged.
 */
using nCrunch.Core.ProjectItems;

namespace nCrunch.Core;

public class ComponentLoadError
{
    public string ErrorMessage { get; set; }

    public override string ToString()
    {
        return ErrorMessage;
    }
}
