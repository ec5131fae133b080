using System;
using Microsoft.Win32;

namespace nCrunch.Core.Configuration
{
	/// <summary>
	/// Reads and writes string values under HKEY_LOCAL_MACHINE in the 64-bit view, so 32-bit and
	/// 64-bit processes see the same values. (Mono keeps its registry in files.)
	/// </summary>
	public class RegistryWrapper : IRegistryWrapper
	{
		private static RegistryKey openLocalMachine()
		{
			return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default);
		}

		public void WriteStringToLocalMachine(string path, string valueName, string value)
		{
			using (var localMachine = openLocalMachine())
			using (var key = localMachine.CreateSubKey(path))
			{
				if (value == null)
					key.DeleteValue(valueName, false);
				else
					key.SetValue(valueName, value, RegistryValueKind.String);
			}
		}

		public string ReadStringFromLocalMachine(string path, string valueName)
		{
			using (var localMachine = openLocalMachine())
			using (var key = localMachine.OpenSubKey(path))
				return key?.GetValue(valueName) as string;
		}

		public string[] GetValueNamesFromLocalMachine(string path)
		{
			using (var localMachine = openLocalMachine())
			using (var key = localMachine.OpenSubKey(path))
				return key?.GetValueNames() ?? new string[0];
		}
	}
}
