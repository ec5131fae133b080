/*
 * Expands the MSBuildThisFile property family in each expression against one project path,
 * returning a new list in the same order; matching ignores case under the current culture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using nCrunch.Common.IO;
using nCrunch.Common;

namespace nCrunch.Client.ComponentLoader
{
    public static class MSBuildThisFilePropertyResolver
    {
        public static List<string> ResolveMSBuildThisFileProperties(IList<string> expressions, FilePath projectFile)
        {
            var projectFilePath = projectFile.AbsolutePath;
            var filename = Path.GetFileNameWithoutExtension(projectFilePath);
            var folder = Path.GetDirectoryName(projectFilePath)!;
            var extension = Path.GetExtension(projectFilePath);

            var result = new List<string>(expressions.Count);

            // For C:\Src\App\App.csproj: file App.csproj, directory C:\Src\App\, no-root directory
            // Src\App\ (the first three characters are cut, so the folder must have at least
            // three), extension .csproj, name App; each token ends in ')', so none matches inside
            // a longer one.
            foreach (var expression in expressions)
                result.Add(expression.Replace("$(MSBuildThisFile)", Path.GetFileName(projectFilePath), StringComparison.CurrentCultureIgnoreCase)
                   .Replace("$(MSBuildThisFileDirectory)", folder + "\\", StringComparison.CurrentCultureIgnoreCase)
                   .Replace("$(MSBuildThisFileDirectoryNoRoot)", folder.Substring(3) + "\\", StringComparison.CurrentCultureIgnoreCase)
                   .Replace("$(MSBuildThisFileExtension)", extension, StringComparison.CurrentCultureIgnoreCase)
                   .Replace("$(MSBuildThisFileFullPath)", projectFilePath, StringComparison.CurrentCultureIgnoreCase)
                   .Replace("$(MSBuildThisFileName)", filename, StringComparison.CurrentCultureIgnoreCase));

            return result;
        }
    }
}
