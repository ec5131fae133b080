/*
 * Exposes this module to the host by returning a single extension reference, the WPF data type
 * handler extension.
 */
using System.Collections.Generic;
using nCrunch.Common.ModuleManagement;
using nCrunch.Core.ModuleManagement;

namespace nCrunch.Module.Rdi.Wpf
{
    public class RdiWpfDataTypeModule : ICrunchModule
    {
        public IList<ModuleExtensionReference> GetModuleExtensions()
        {
            return new[] {ModuleExtensionReference.Create<RdiWpfDataTypeHandlerExtension>()};
        }
    }
}
