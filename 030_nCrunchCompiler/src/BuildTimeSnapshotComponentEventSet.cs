/*
 * Serializable holder for one build-preparation callback, which receives the build parameters,
 * build XML, a mutable property dictionary and the build output.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;

namespace nCrunch.Compiler
{
    [Serializable]
    public class BuildTimeSnapshotComponentEventSet
    {
        [Serializable]
        public delegate void OnPrepareProjectForBuildDelegate(ComponentBuildParameters buildParameters, BuildXml buildXml,
            Dictionary<string, string> buildProperties, BuildOutput buildOutput);

        public OnPrepareProjectForBuildDelegate OnPrepareProjectForBuild;
    }
}
