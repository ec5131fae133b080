using System;
using System.Collections.Generic;
using nCrunch.Compiler;
using nCrunch.Common;
using System.Linq;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors.DropDown
{
    public class BuildEngineIdDropDownValueProvider : IDropDownValueProvider
    {
        public string[] GetAvailableValues(Type valueType)
        {
            // SDK versions come first, newest first, followed by IDE versions in reverse
            // declaration order.
            var values = new List<string>(20);

            foreach (var sdkVersion in DotNetCoreSdkDirectory.GetInstalledSdkDirectories().OrderByDescending(s => s.Version).Select(s => s.Version.ToString()))
                values.Add(sdkVersion);

            foreach (var visualStudioVersion in Enum.GetNames(typeof(IDEVersion)).AsEnumerable().Reverse())
            {
                // Only enum names of the form "VS" + year are offered; other IDEVersion members
                // (and other names for the same versions, such as VSLatest) are skipped.
                if (visualStudioVersion.StartsWith("VS") && char.IsDigit(visualStudioVersion[2]))
                    values.Add(visualStudioVersion.ToString());
            }
            return values.ToArray();
        }

        public object ParseValue(Type valueType, string value)
        {
            return BuildEngineId.FromString(value);
        }
    }
}
