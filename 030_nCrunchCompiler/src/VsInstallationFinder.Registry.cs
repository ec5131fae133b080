using System;
using Microsoft.Win32;

namespace nCrunch.Compiler
{
  public partial class VsInstallationFinder
  {
    /// <summary>
    /// The registry read that getVsxFileFromRegistry needs. Core's RegistryWrapper
    /// (nCrunch.Core.Configuration) sits above this assembly, so the one read is done here, in
    /// the same 64-bit view. A missing key or value gives null.
    /// </summary>
    private class RegistryWrapper
    {
      public string ReadStringFromLocalMachine(string path, string valueName)
      {
        using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
        using (var key = localMachine.OpenSubKey(path))
          return key?.GetValue(valueName) as string;
      }
    }
  }
}
