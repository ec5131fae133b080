/*
 * Registers the NUnit support with the engine as three extensions: the test framework, the
 * identifier that decides between static and dynamic discovery, and the settings provider.
 */
using System.Collections.Generic;
using nCrunch.Common.ModuleManagement;
using nCrunch.Core.ModuleManagement;
using nCrunch.Module.NUnit.Integration;

namespace nCrunch.Module.NUnit
{
    public class NUnitModule : ICrunchModule
    {
        public IList<ModuleExtensionReference> GetModuleExtensions()
        {
            return new[]
                {
                    ModuleExtensionReference.Create<NUnitTestFramework>(),
                    ModuleExtensionReference.Create<NUnitTestFrameworkUtilisationTypeIdentifier>(),
                    ModuleExtensionReference.Create<NUnitSettings>()
                };
        }
    }
}
