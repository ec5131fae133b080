/*
 * Reads the parsed assets JSON and lazily yields the package entries listed under one target
 * framework in its "targets" object, which is chosen by case-insensitive name match.
 */
using Newtonsoft.Json.Linq;
using nCrunch.Common;
using nCrunch.Common.Diagnostics;
using nCrunch.Common.IO;
using nCrunch.Core.Common.Serialization;
using nCrunch.Core.Storage.IO;
using nCrunch.Core.Storage.KeyValue;
using nCrunch.NuGet;
using System;
using System.Collections.Generic;

namespace nCrunch.Core.BuildManagement
{
    [Serializable]
    public partial class ProjectAssetsJson
    {
        private IEnumerable<JToken> FindContentsOf(string propertyWithDependenciesThatHaveContent)
        {
            var frameworks = (JObject)Json["targets"];

            foreach (JProperty targetFrameworkItem in frameworks.Children())
            {
                if (!targetFrameworkItem.Name.CompareCaseInsensitive(propertyWithDependenciesThatHaveContent))
                    continue;
                // A JProperty's only child is its value, so the inner loop yields the properties
                // of that value, one per package entry.
                foreach (var package in targetFrameworkItem.Children())
                    foreach (JProperty packageItem in package.Children())
                        yield return packageItem;
            }
        }
    }
}
