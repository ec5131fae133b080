/*
 * Enumerates the library entries of one target in the assets JSON "targets" object. Target names
 * are matched case-insensitively, and nothing is read until the caller enumerates.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using nCrunch.Common;

namespace nCrunch.Core.BuildManagement
{
    [Serializable]
    public partial class ProjectAssetsJson
    {
        private IEnumerable<JToken> GetTargetLibraries(string targetAlias)
        {
            var json = (JObject)Json["targets"];

            foreach (JProperty target in json.Children())
            {
                if (!target.Name.CompareCaseInsensitive(targetAlias))
                    continue;

                // A target property's only child is its value object, whose properties are the
                // libraries.
                foreach (var targetContent in target.Children())
                {
                    foreach (JProperty library in targetContent.Children())
                        yield return library;
                }
            }
        }
    }
}
