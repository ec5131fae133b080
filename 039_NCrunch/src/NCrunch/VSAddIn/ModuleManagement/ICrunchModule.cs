/*
 * Declares how a module reports the extension references it provides.
 */
using System.Collections.Generic;
using nCrunch.Common.ModuleManagement;

namespace nCrunch.VSAddIn.ModuleManagement
{
    public interface ICrunchModule
    {
        IList<ModuleExtensionReference> GetModuleExtensions();
    }
}
