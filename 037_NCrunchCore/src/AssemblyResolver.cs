/*
 * Hooks the current AppDomain's assembly resolution so that a failed load whose name starts with
 * the prefix taken from this assembly's own file name is answered with an assembly already in the
 * domain, matched by simple name.
 */
using nCrunch.Common;
using nCrunch.Common.Logging;
using System;
using System.Reflection;

namespace nCrunch.Core;

public class AssemblyResolver : IAssemblyResolver
{
    private static string nCrunchAssemblyNamePrefix = typeof(AssemblyResolver).Assembly.GetLocationOnDisk().GetExtensionlessFileName().GetAllTextBeforeSubstring(".");

    public AssemblyResolver()
    {
        AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve; 
    }

    public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
        if (!args.Name.StartsWith(nCrunchAssemblyNamePrefix))
            return null;

        // Keeps only the simple name before the first comma, dropping version, culture and key
        // token.
        var assemblyName = args.Name.Split(',')[0];

        var domain = AppDomain.CurrentDomain;
        var result = domain.GetAssemblyByFileName(assemblyName);

        return result;
    }
}
