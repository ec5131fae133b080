/*
 * Keeps a process-wide list of registered module extension references and filters it by interface
 * type. Registration appends without removing duplicates, and each lookup returns a new list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace nCrunch.Common.ModuleManagement
{
    public static class ModuleExtensionLocator
    {
        private static List<ModuleExtensionReference> _extensions = new List<ModuleExtensionReference>();

        public static void ClearExtensions()
        {
            _extensions.Clear();
        }

        public static void RegisterExtensions(IList<ModuleExtensionReference> extensions)
        {
            _extensions.AddRange(extensions);
        }

        public static IList<ModuleExtensionReference> GetModuleExtensionReferences<TExtensionType>() where TExtensionType : IModuleExtension
        {
            // GetInterfaces lists every implemented interface, inherited ones included, so a match
            // needs TExtensionType among them.
            return _extensions.Where(t => t.ExtensionType.ResolvedType.GetInterfaces().Any(i => i == typeof(TExtensionType))).ToList();
        }

        public static IList<TExtensionType> GetModuleExtensions<TExtensionType>() where TExtensionType : IModuleExtension
        {
            // GetInstance is called for every match on each call, and the cast throws
            // InvalidCastException if an instance does not implement the type.
            return _extensions.Where(t => t.ExtensionType.ResolvedType.GetInterfaces().Any(i => i == typeof(TExtensionType))).Select(e => (TExtensionType)e.GetInstance()).ToList();            
        }
    }
}
