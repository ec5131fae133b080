/*
 * Lets callers select a set of components, by unique name, in the configuration window.
 */
using System.Collections.Generic;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public interface IConfigurationWindow
    {
        void SelectComponents(IEnumerable<ComponentUniqueName> components);
    }
}
