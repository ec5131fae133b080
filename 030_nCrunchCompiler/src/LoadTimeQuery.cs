using System;

namespace nCrunch.Compiler
{
    /// <summary>
    /// Values read from a project while it is loaded. The paths are as the project states them and
    /// may be relative to the project directory.
    /// </summary>
    [Serializable]
    public class LoadTimeQuery
    {
        public string BaseIntermediateOutputPath { get; set; }
        public string IntermediateOutputPath { get; set; }
        public string TargetFrameworkVersion { get; set; }
    }
}
