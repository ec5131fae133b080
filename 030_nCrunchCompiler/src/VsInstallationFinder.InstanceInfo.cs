/*
 * Creates the setup configuration COM object by its class id and walks its instance enumerator one
 * instance at a time. The properties of each instance are copied into a plain InstanceInfo and the
 * COM instance is released, so callers hold data rather than COM references.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace nCrunch.Compiler
{
  public partial class VsInstallationFinder
  {
    /// <summary>
    /// Visual Studio 2017 and later installations as the Visual Studio setup configuration COM
    /// server lists them; only present on Windows machines with Visual Studio installed.
    /// </summary>
    private sealed partial class InstanceInfo
    {
      private static readonly Guid _setupConfigurationClassId = new Guid("177F0C4A-1CD3-4DE7-A32C-71DBBB9FA36D");

      public static List<InstanceInfo> GetAllInstances()
      {
        // If the COM class is not registered, creating it throws an exception instead of producing
        // an empty list.
        var configuration = (ISetupConfiguration) Activator.CreateInstance(Type.GetTypeFromCLSID(_setupConfigurationClassId, true));
        var instances = new List<InstanceInfo>();
        var enumerator = configuration.EnumInstances();
        // The same one-slot array is reused for every Next call.
        var fetchedInstances = new ISetupInstance[1];

        while (true)
        {
          int fetched;
          enumerator.Next(1, fetchedInstances, out fetched);
          // A fetch count of zero marks the end of the enumeration.
          if (fetched == 0)
            break;

          var instance = fetchedInstances[0];
          instances.Add(new InstanceInfo
          {
            InstanceId = instance.GetInstanceId(),
            InstallationName = instance.GetInstallationName(),
            InstallationPath = instance.GetInstallationPath(),
            InstallDate = instance.GetInstallDate(),
            InstallationVersion = instance.GetInstallationVersion(),
            DisplayName = instance.GetDisplayName(),
            Description = instance.GetDescription()
          });
          // Each instance is released right after its values are copied, so none stay referenced
          // while the loop goes on.
          Marshal.ReleaseComObject(instance);
        }

        Marshal.ReleaseComObject(enumerator);
        Marshal.ReleaseComObject(configuration);
        return instances;
      }

      public Version GetVersion()
      {
        // The Version constructor throws when InstallationVersion is null or is not two to four
        // dot-separated numbers.
        return new Version(InstallationVersion);
      }

      public string GetInstallationPath()
      {
        return InstallationPath;
      }
    }
  }
}
