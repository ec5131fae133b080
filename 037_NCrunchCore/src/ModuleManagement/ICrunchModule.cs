/*
 * A module that lists the extension references it provides through GetModuleExtensions.
 */
using System.Collections.Generic;
using nCrunch.Common.ModuleManagement;

namespace nCrunch.Core.ModuleManagement
{
    public interface ICrunchModule
    {
        IList<ModuleExtensionReference> GetModuleExtensions();
    }
}
