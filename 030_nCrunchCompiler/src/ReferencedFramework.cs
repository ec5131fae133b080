/*
 * Holds a serializable, read-only pair of framework name and version.
 */
using System;

namespace nCrunch.Compiler
{
    [Serializable]
    public class ReferencedFramework
    {
        public ReferencedFramework(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; }
        public string Version { get; }
        /// <summary>
        /// Name "Net" with version "4.8" prints "Net v4.8".
        /// </summary>
        public override string ToString() => Name  + " v" + Version;
    }
}
