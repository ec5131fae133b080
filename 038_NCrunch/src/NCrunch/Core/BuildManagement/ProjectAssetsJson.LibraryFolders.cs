/*
 * Lazily walks the "libraries" object of the assets JSON and yields the grandchild properties of
 * every entry whose name matches the section case-insensitively. Nothing is read until the caller
 * enumerates.
 */
using System;
using nCrunch.Common;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace nCrunch.Core.BuildManagement
{
    [Serializable]
    public partial class ProjectAssetsJson
    {
        private IEnumerable<JToken> _EnumerateProjectFolders(string section)
        {
            foreach (JProperty key in Json["libraries"].Children())
            {
                if (!key.Name.CompareCaseInsensitive(section))
                    continue;

                foreach (var projectfolder in key.Children())
                {
                    foreach (JProperty folder in projectfolder.Children())
                        yield return folder;
                }
            }
        }
    }
}
