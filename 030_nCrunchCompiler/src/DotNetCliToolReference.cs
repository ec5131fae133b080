using System;

namespace nCrunch.Compiler
{
    /// <summary>
    /// A DotNetCliToolReference item of a project: the tool's package name and the version (or
    /// version range) asked for.
    /// </summary>
    [Serializable]
    public class DotNetCliToolReference
    {
        public DotNetCliToolReference(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; private set; }
        public string Version { get; private set; }

        public override string ToString()
        {
            return Name + " " + Version;
        }
    }
}
