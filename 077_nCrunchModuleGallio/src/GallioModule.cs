/*
 * Lists the extensions this module contributes: the Gallio test framework, the utilisation-type
 * identifier and the settings provider. Each is wrapped as a ModuleExtensionReference and returned
 * in a fixed three-element array.
 */
using System.Collections.Generic;
using System.Security.Policy;
using nCrunch.Core.ModuleManagement;
using nCrunch.Common.ModuleManagement;
using nCrunch.Module.Gallio.Integration;

namespace nCrunch.Module.Gallio
{
    public class GallioModule : ICrunchModule
    {
        public System.Collections.Generic.IList<ModuleExtensionReference> GetModuleExtensions()
        {
            return new ModuleExtensionReference[]
                    {
                        ModuleExtensionReference.Create<GallioTestFramework>(),
                        ModuleExtensionReference.Create<GallioFrameworkUtilisationTypeIdentifier>(),
                        ModuleExtensionReference.Create<GallioSettings>()
                    };
        }
    }
}
