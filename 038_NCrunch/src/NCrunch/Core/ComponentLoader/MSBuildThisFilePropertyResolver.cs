/*
 * Replaces MSBuild "this file" property names inside each expression with parts of one project
 * file path. The returned list matches the input in order and count, and the path parts are
 * computed once before the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using nCrunch.Common;

namespace nCrunch.Core.ComponentLoader
{
    public static class MSBuildThisFilePropertyResolver
    {
        public static List<string> ResolveMSBuildThisFileProperties(IList<string> expressions, string projectFilePath)
        {
            // For "C:\src\App.csproj" these give the name "App", the directory "C:\src" and the
            // extension ".csproj".
            string baseName = Path.GetFileNameWithoutExtension(projectFilePath);
            string directoryPath = Path.GetDirectoryName(projectFilePath);
            string extension = Path.GetExtension(projectFilePath);
            List<string> results = new List<string>(expressions.Count);

            foreach (string expression in expressions)
            {
                // Matching ignores case under the current culture, and only the property name is
                // swapped, so any text around it stays. The directory and drive get a trailing
                // backslash: "C:\src\" and "C:\", the drive being the directory's first two
                // characters. Both Name and RootName become the base name.
                results.Add(expression.Replace("MSBuildThisFileFullPath", projectFilePath, StringComparison.CurrentCultureIgnoreCase)
                                      .Replace("MSBuildThisFileDirectory", directoryPath + @"\", StringComparison.CurrentCultureIgnoreCase)
                                      .Replace("MSBuildThisFileDrive", directoryPath.Substring(0, 2) + @"\", StringComparison.CurrentCultureIgnoreCase)
                                      .Replace("MSBuildThisFileExtension", extension, StringComparison.CurrentCultureIgnoreCase)
                                      .Replace("MSBuildThisFileName", baseName, StringComparison.CurrentCultureIgnoreCase)
                                      .Replace("MSBuildThisFileRootName", baseName, StringComparison.CurrentCultureIgnoreCase));
            }

            return results;
        }
    }
}
