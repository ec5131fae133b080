/*
 * Registers three extensions with NCrunch: the xUnit v2 framework description, the utilisation
 * type identifier that reads the enable setting, and the settings provider.
 */
using System.Collections.Generic;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler;
using nCrunch.Core.ModuleManagement;
using nCrunch.Core.Settings;

namespace nCrunch.Module.XUnit2;

public class XUnit2Module : ICrunchModule
{
    public IList<ModuleExtensionReference> GetModuleExtensions()
    {
        return new[]
        {
            ModuleExtensionReference.Create<XUnit2TestFramework>(),
            ModuleExtensionReference.Create<XUnit2TestFrameworkUtilisationTypeIdentifier>(),
            ModuleExtensionReference.Create<XUnit2Settings>()
        };
    }
}
