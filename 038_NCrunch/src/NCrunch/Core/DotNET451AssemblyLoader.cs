/*
 * On a version 4 or later runtime under Windows 8 or later, takes the companion executable, either
 * already loaded in this domain or found beside this assembly, and invokes its public static
 * registration method by reflection; otherwise it silently does nothing.
 */
using System;
using System.Reflection;

using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Core
{
    public static class DotNET451AssemblyLoader
    {
        public static void Register451Services()
        {
            if (Environment.Version.Major < 4 || !IsWindows8OrLater())
                return;

            Assembly assemblyByFileName = AppDomain.CurrentDomain.GetAssemblyByFileName(@"nCrunch451.exe");
            if (assemblyByFileName == null)
            {
                // Only reached when the executable is not already loaded; if it is also absent
                // from this assembly's directory, registration is skipped.
                FilePath file = typeof (DotNET451AssemblyLoader).Assembly.GetLocationOnDisk(true).Directory.GetFile(@"nCrunch451.exe", false);
                if (!file.Exists())
                    return;
                
                assemblyByFileName = Assembly.LoadFrom(file.AbsolutePath);
            }

            string allTextBeforeSubstring = typeof(DotNET451AssemblyLoader).FullName.GetAllTextBeforeSubstring("nCrunch.Core");
            // GetType is called with throwOnError and ignoreCase both true, so a missing type
            // raises an exception rather than returning null.
            assemblyByFileName.GetType(allTextBeforeSubstring + @"nCrunch.ProgramExtension451", true, true).GetMethod(@"Register451Services", BindingFlags.Static | BindingFlags.Public).Invoke(null, null);
        }

        private static bool IsWindows8OrLater()
        {
            OperatingSystem osVersion = Environment.OSVersion;
            // NT version 6.2 marks Windows 8: 6.1 fails the check, while 6.2 and 10.0 pass.
            return osVersion.Platform == PlatformID.Win32NT &&
                   (osVersion.Version.Major > 6 || (osVersion.Version.Major == 6 && osVersion.Version.Minor >= 2));
        }
    }
}
