/*
 * Finds a Visual Studio install directory for a requested major version. GetVSInstallPath first
 * returns VSINSTALLDIR if it is set. Otherwise TryFindVsInstallation tries three sources in order:
 * a path relative to this assembly, the setup configuration COM enumeration (loaded through
 * InstanceInfo and cached per finder object), then a registry value with disk probes. A detected
 * path is written back to VSINSTALLDIR, so later lookups in the process reuse it. The COM
 * interfaces at the end describe the setup API behind InstanceInfo.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.TestExecution;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace nCrunch.Compiler
{
  public interface IVsInstallationFinder
  {
    DirectoryPath GetVSInstallPath(IDEVersion vsVersion);
  }

  public partial class VsInstallationFinder : IVsInstallationFinder
  {
    private List<InstanceInfo> possibleInstances;

    /// <summary>
    /// Returns null when no source yields a path; callers must handle that.
    /// </summary>
    public DirectoryPath GetVSInstallPath(IDEVersion vsVersion)
    {
      var cachedValue = Environment.GetEnvironmentVariable("VSINSTALLDIR");
      // The cached variable is returned without checking it against vsVersion, so the first path
      // found answers every later request.
      if (!cachedValue.IsEmptyOrNull()) return DirectoryPath.FromAbsolutePath(cachedValue);

      var detectedPath = TryFindVsInstallation(vsVersion);
      if (detectedPath != null)
      {
        // This sets the variable for the whole process, and child processes started afterwards
        // inherit it.
        Environment.SetEnvironmentVariable("VSINSTALLDIR", detectedPath.AbsolutePath); // Cache the value for next time
        return detectedPath;
      }

      return null;
    }

    private DirectoryPath TryFindVsInstallation(IDEVersion vsVersion)
    {
      // When this assembly sits deep enough and the worker executable is under its agent folder,
      // the install root is taken as two levels up, and its Common7\IDE folder is returned.
      DirectoryPath thisProcessDirectory = typeof(VsInstallationFinder).Assembly.GetLocationOnDisk(true).Directory;
      if (thisProcessDirectory.GetNumberOfDirectories() > 6)
      {
        if (thisProcessDirectory.GetFile("agent\\midas.ncrunchworker5.exe", false).Exists())
          return thisProcessDirectory.GetDirectory("..\\..\\Common7\\IDE\\");
      }

      try
      {
        // The enumeration runs at most once per finder. On a non-Windows platform or after an
        // exception the list stays empty, so later calls go straight to the registry.
        if (possibleInstances == null)
        {
          try
          {
            // The setup configuration is a COM class: without COM (Mono) creating it aborts the runtime.
            possibleInstances = Environment.OSVersion.Platform == PlatformID.Win32NT ? InstanceInfo.GetAllInstances() : new List<InstanceInfo>();
          }
          catch
          {
            possibleInstances = new List<InstanceInfo>();
          }
        }

        foreach (var instance in possibleInstances)
        {
          // Only the major version is compared with the enum's numeric value, and the first match
          // wins; for example, installation version 15.9 matches an IDEVersion whose value is 15.
          if (instance.GetVersion().Major == (int) vsVersion)
            return DirectoryPath.FromAbsolutePath(instance.GetInstallationPath());
        }
      }
      catch
      {
      } // We'll fall back to the registry below

      var vsxFile = getVsxFileFromRegistry();
      return vsxFile == null
        ? null
        : DirectoryPath.FromAbsolutePath(vsxFile);
    }

    private static string getVsxFileFromRegistry()
    {
      var commonTools = new RegistryWrapper().ReadStringFromLocalMachine(
        "SOFTWARE\\Microsoft\\VisualStudio\\14.0", "ShellFolder");

      // If the ShellFolder value already contains this DLL under ide\PrivateAssemblies, it counts
      // as a usable install and is returned unchanged.
      if (System.IO.File.Exists(commonTools + @"\ide\PrivateAssemblies\Microsoft.DiaSymReader.dll"))
        return commonTools;

      // Otherwise the parent folder is probed for the editions in a fixed order: Professional,
      // then Community, then Enterprise. The first hit wins, and null means none was found.
      var combined = System.IO.Path.GetFullPath(commonTools + @"\..");
      return tryFindSpecificVersionsOnDisk(combined, @"Professional") ??
             tryFindSpecificVersionsOnDisk(combined, @"Community") ??
             tryFindSpecificVersionsOnDisk(combined, @"Enterprise");
    }

    private static string tryFindSpecificVersionsOnDisk(string basePath, string suffix)
    {
      // For example, basePath C:\VS with suffix Community gives C:\VS\2017\Community, which counts
      // only if the F# core DLL exists beneath it.
      var resharperCombined = basePath + @"\2017\" + suffix;
      if (System.IO.File.Exists(resharperCombined + @"\CommonExtensions\Microsoft\FSharp\FSharp.Core.dll"))
        return resharperCombined;
      return null;
    }

    private sealed partial class InstanceInfo
    {
      /// <summary>
      /// These fields hold one setup instance's values as read from ISetupInstance.
      /// </summary>
      private string InstanceId;
      private string InstallationName;
      private string InstallationPath;
      private FILETIME InstallDate;
      private string InstallationVersion;
      private string DisplayName;
      private string Description;
    }

    [ComImport]
    [Guid("42843719-DB4C-46C2-8E7C-64F1816EFD5B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISetupConfiguration
    {
      [return: MarshalAs(UnmanagedType.Interface)]
      IEnumSetupInstances EnumInstances();
    }

    [ComImport]
    [Guid("6380BCFF-41D3-4B2E-8B2E-BF8A6810C848")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumSetupInstances
    {
      /// <summary>
      /// Standard COM enumerator call: it fills up to celt entries of rgelt and reports through
      /// pceltFetched how many were actually written.
      /// </summary>
      void Next([In, MarshalAs(UnmanagedType.U4)] int celt,
        [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Interface)]
        ISetupInstance[] rgelt,
        [MarshalAs(UnmanagedType.U4)] out int pceltFetched);

      void Skip([In, MarshalAs(UnmanagedType.U4)] int celt);

      void Reset();

      [return: MarshalAs(UnmanagedType.Interface)]
      IEnumSetupInstances Clone();
    }

    [ComImport]
    [Guid("B41463C3-8866-43B5-BC33-2B0676F7F42E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISetupInstance
    {
      [return: MarshalAs(UnmanagedType.BStr)]
      string GetInstanceId();

      [return: MarshalAs(UnmanagedType.Struct)]
      FILETIME GetInstallDate();

      [return: MarshalAs(UnmanagedType.BStr)]
      string GetInstallationName();

      [return: MarshalAs(UnmanagedType.BStr)]
      string GetInstallationPath();

      [return: MarshalAs(UnmanagedType.BStr)]
      string GetInstallationVersion();

      [return: MarshalAs(UnmanagedType.BStr)]
      string GetDisplayName([In, MarshalAs(UnmanagedType.U4)] int lcid = 0);

      [return: MarshalAs(UnmanagedType.BStr)]
      string GetDescription([In, MarshalAs(UnmanagedType.U4)] int lcid = 0);
    }
  }
}
