using System;
using System.Collections.Generic;
using nCrunch.Common.IO;

namespace nCrunch.Compiler.BuildDataExtraction
{
    /// <summary>
    /// An assembly a project references, with how the reference came about and how the build
    /// must treat it. Properties are the reference item's metadata.
    /// </summary>
    [Serializable]
    public class AssemblyReferenceFile
    {
        public AssemblyReferenceFile()
        {
            Properties = new Dictionary<string, string>();
        }

        public FilePath Path { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public bool IsIndirectReference { get; set; }
        public bool IsImplicitReference { get; set; }
        public bool IsSDKReference { get; set; }
        public bool IsNotRelocatable { get; set; }
        public bool IsGridTransferrableAssembly { get; set; }
        public bool IsForcedCopyToBuildOutputDirectory { get; set; }
        public bool IsRedirectableFrameworkReference { get; set; }
        public bool IsCopiedReference { get; set; }
        public bool IsAnalyzerReference { get; set; }
        public bool IsNotDeclaredAsProjectReference { get; set; }
        public bool IsIgnoredTestFrameworkReference { get; set; }

        /// <summary>
        /// The target frameworks the reference is declared for, separated by semicolons.
        /// </summary>
        public string SpecifiedTargetFrameworks { get; set; }

        /// <summary>
        /// A copy with its own metadata dictionary, so changes to one do not show in the other.
        /// </summary>
        public AssemblyReferenceFile Clone()
        {
            var clone = (AssemblyReferenceFile) MemberwiseClone();
            clone.Properties = new Dictionary<string, string>(Properties);
            return clone;
        }

        public override string ToString()
        {
            return Path == null ? "(no path)" : Path.ToString();
        }
    }
}
