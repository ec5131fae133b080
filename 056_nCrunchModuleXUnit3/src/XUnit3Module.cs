/*
 * Registers three extensions with the host: the xUnit v3 test framework, its utilisation type
 * identifier and its settings provider.
 */
using System.Collections.Generic;
using nCrunch.Common.ModuleManagement;
using nCrunch.Core.ModuleManagement;

namespace nCrunch.Module.XUnit3;

public class XUnit3Module : ICrunchModule
{
    public IList<ModuleExtensionReference> GetModuleExtensions() => new[]
    {
        ModuleExtensionReference.Create<XUnit3TestFramework>(),
        ModuleExtensionReference.Create<XUnit3TestFrameworkUtilisationTypeIdentifier>(),
        ModuleExtensionReference.Create<XUnit3Settings>(),
    };
}
