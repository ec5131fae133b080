/*
 * Lists build engine choices for a drop-down: installed .NET Core SDK versions, newest first, then
 * the IDEVersion names beginning with VS in reverse declaration order. BuildEngineId.FromString
 * parses whichever string is chosen.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Compiler;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors.DropDown
{
    public class BuildEngineIdDropDownValueProvider : IDropDownValueProvider
    {
        public string[] GetAvailableValues(System.Type valueType)
        {
            List<string> options = new List<string>(20);

            foreach (string versionString in DotNetCoreSdkDirectory.GetInstalledSdkDirectories().OrderByDescending(s => s.Version).Select(s => s.Version.ToString()))
                options.Add(versionString);
            // Enum names not starting with VS are left out of the list.
            foreach (string versionString in System.Enum.GetNames(typeof(IDEVersion)).Reverse())
                if (versionString.StartsWith("VS"))
                    options.Add(versionString.ToString());

            return options.ToArray();
        }

        public object ParseValue(System.Type valueType, string value)
        {
            return BuildEngineId.FromString(value);
        }
    }
}
