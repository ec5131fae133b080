/*
 * Replaces MSBuildThisFile property references in each expression with parts of the given project
 * file's absolute path, ignoring case, and returns a new list in the same order without changing
 * the input. Each token includes its closing parenthesis, so "$(MSBuildThisFile)" cannot match
 * inside "$(MSBuildThisFileDirectory)", and the order of the replacements does not matter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Core.ComponentLoader
{
    public static class MSBuildThisFilePropertyResolver
    {
        public static List<string> ResolveMSBuildThisFileProperties(IList<string> expressions, FilePath projectFile)
        {
            // For C:\src\App\App.csproj this gives the name App, the directory C:\src\App and the
            // extension .csproj.
            string projectFilePath = projectFile.AbsolutePath;
            string projectFileNameOnly = Path.GetFileNameWithoutExtension(projectFilePath);
            string projectFileDirectory = Path.GetDirectoryName(projectFilePath);
            string projectFileExtension = Path.GetExtension(projectFilePath);

            var replacedExpressions = new List<string>(expressions.Count);

            foreach (var expression in expressions)
            {
                // Directory values get a trailing backslash. The NoRoot form drops the first three
                // characters, a drive root such as C:\, which gives src\App\ for the example
                // above.
                replacedExpressions.Add(expression
                    .Replace("$(MSBuildThisFile)", Path.GetFileName(projectFilePath), StringComparison.CurrentCultureIgnoreCase)
                    .Replace("$(MSBuildThisFileDirectory)", projectFileDirectory + "\\", StringComparison.CurrentCultureIgnoreCase)
                    .Replace("$(MSBuildThisFileDirectoryNoRoot)", projectFileDirectory.Substring(3) + "\\", StringComparison.CurrentCultureIgnoreCase)
                    .Replace("$(MSBuildThisFileExtension)", projectFileExtension, StringComparison.CurrentCultureIgnoreCase)
                    .Replace("$(MSBuildThisFileFullPath)", projectFilePath, StringComparison.CurrentCultureIgnoreCase)
                    .Replace("$(MSBuildThisFileName)", projectFileNameOnly, StringComparison.CurrentCultureIgnoreCase));
            }
            return replacedExpressions;
        }
    }
}
