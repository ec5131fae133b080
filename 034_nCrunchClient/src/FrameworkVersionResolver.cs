/*
 * Picks the default classic .NET Framework version for an IDE or Visual Studio release. IDE
 * versions are first mapped onto Visual Studio versions. Up to VS2013 each maps to a fixed
 * framework version, while VS2015 and VS2017 probe the machine for installed frameworks instead.
 */
using System;
using nCrunch.Common;
using nCrunch.Compiler;
using nCrunch.TestExecution;

namespace nCrunch.Client
{
    public static class FrameworkVersionResolver
    {
        /// <summary>
        /// IDEs from Visual Studio 2015 on (and Rider) take the newest framework installed, as
        /// Visual Studio 2015 and 2017 do.
        /// </summary>
        public static DotNetClassicFrameworkVersion GetDefaultFrameworkVersionForIDE(IDEVersion ideVersion)
        {
            switch (ideVersion)
            {
                case IDEVersion.VS2010: return GetDefaultFrameworkVersionForVisualStudio(VisualStudioVersion.VS2010);
                case IDEVersion.VS2012: return GetDefaultFrameworkVersionForVisualStudio(VisualStudioVersion.VS2012);
                case IDEVersion.VS2013: return GetDefaultFrameworkVersionForVisualStudio(VisualStudioVersion.VS2013);
                // Every IDE value other than the three listed falls through to the VS2017 mapping,
                // so this method never reaches the throwing default below.
                default: return GetDefaultFrameworkVersionForVisualStudio(VisualStudioVersion.VS2017);
            }
        }

        public static DotNetClassicFrameworkVersion GetDefaultFrameworkVersionForVisualStudio(VisualStudioVersion vsVersion)
        {
            switch (vsVersion)
            {
                // VS2008 has no mapped framework and yields Unknown rather than throwing.
                case VisualStudioVersion.VS2008: return DotNetClassicFrameworkVersion.Unknown;
                case VisualStudioVersion.VS2010: return DotNetClassicFrameworkVersion.Framework40;
                case VisualStudioVersion.VS2012: return DotNetClassicFrameworkVersion.Framework45;
                case VisualStudioVersion.VS2013: return DotNetClassicFrameworkVersion.Framework451;

                case VisualStudioVersion.VS2015:
                case VisualStudioVersion.VS2017:
                {
                    var resolver = new nCrunch.Core.FrameworkVersionResolver();

                    // Probes newest first: 4.7.2 wins if installed, else 4.7.1; with neither
                    // installed, 4.6 is returned without any check.
                    if (resolver.CheckFrameworkIsInstalled(DotNetClassicFrameworkVersion.Framework472))
                        return DotNetClassicFrameworkVersion.Framework472;

                    if (resolver.CheckFrameworkIsInstalled(DotNetClassicFrameworkVersion.Framework471))
                        return DotNetClassicFrameworkVersion.Framework471;

                    return DotNetClassicFrameworkVersion.Framework46;
                }

                // Reached only for Visual Studio values not listed above.
                default: throw new Exception("Unknown visual studio version mapping: " + vsVersion);
            }
        }
    }
}
