/*
 * Declares selecting components, identified by unique name, in the configuration window.
 */
using nCrunch.Common;
using System.Collections.Generic;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
  public interface IConfigurationWindow
  {
    void SelectComponents( IEnumerable<ComponentUniqueName> components );
  }
}
