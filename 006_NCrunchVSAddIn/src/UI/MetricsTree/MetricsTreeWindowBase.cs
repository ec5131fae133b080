/*
 * Specialises DataAwareWindow for MetricsTreeSynchroniser and adds no members of its own.
 */
using nCrunch.Client.UI.MetricsTree;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.DataAwareSynchronisation;
using nCrunch.VSAddIn.UI.MenuOptions;

namespace nCrunch.VSAddIn.UI.MetricsTree
{
  public class MetricsTreeWindowBase : DataAwareWindow<MetricsTreeSynchroniser>
  {
  }
}
