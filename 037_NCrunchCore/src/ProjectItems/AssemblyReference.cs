/*
 * Holds one referenced assembly file together with its hash, version number and related flag, and
 * converts them to and from a fixed binary layout. Serialize writes the path, eight boolean flags
 * and the target-frameworks string, then the hash, version and related flag, then a count-prefixed
 * list of key/value properties. Deserialize reads the same fields in the same order, so the two
 * methods must always change together. A null target-frameworks string comes back as an empty
 * string, and null properties come back as an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.Compiler.BuildDataExtraction;

namespace nCrunch.Core.ProjectItems
{
    [Serializable]
    public class AssemblyReference : ISelfSerializable
    {
        /// <summary>
        /// Builds a reference file from the path alone; every other field of AssemblyReferenceFile
        /// keeps its default.
        /// </summary>
        public AssemblyReference(FilePath path)
            : this(new AssemblyReferenceFile { Path = path })
        {
        }

        public AssemblyReference(AssemblyReferenceFile referenceFile)
        {
            File = referenceFile;
        }

        public Hash Hash { get; set; }
        public Int32 Version { get; set; }
        public AssemblyReferenceFile File { get; private set; }
        public bool IsRelated { get; set; }

        public void Deserialize(DeserializationContext context)
        {
            // Replaces File as a whole. Properties always starts as an empty dictionary, so the
            // loop below can fill it and a count of zero still leaves a non-null dictionary.
            File = new AssemblyReferenceFile()
            {
                Path = context.Serializer.Deserialize<FilePath>(context),
                IsIndirectReference = context.Reader.ReadBoolean(),
                IsImplicitReference = context.Reader.ReadBoolean(),
                IsSDKReference = context.Reader.ReadBoolean(),
                IsNotRelocatable = context.Reader.ReadBoolean(),
                IsGridTransferrableAssembly = context.Reader.ReadBoolean(),
                IsForcedCopyToBuildOutputDirectory = context.Reader.ReadBoolean(),
                IsRedirectableFrameworkReference = context.Reader.ReadBoolean(),
                IsCopiedReference = context.Reader.ReadBoolean(),
                SpecifiedTargetFrameworks = context.Reader.ReadString(),
                Properties = new Dictionary<string, string>()
            };

            Hash = context.Serializer.Deserialize<Hash>(context);
            Version = context.Reader.ReadInt32();
            IsRelated = context.Reader.ReadBoolean();

            // The loop counts down, so a stored count of zero or less reads no entries.
            var propertiesCount = context.Reader.ReadInt32();
            while (propertiesCount > 0)
            {
                // C# evaluates the indexer argument before the right-hand side, so the key is read
                // before the value, matching the write order. A repeated key keeps its last value.
                File.Properties[context.Reader.ReadString()] = context.Reader.ReadString();
                propertiesCount--;
            }
        }

        public void Serialize(SerializationContext context)
        {
            context.Serializer.Serialize(context, File.Path);
            context.Writer.Write(File.IsIndirectReference);
            context.Writer.Write(File.IsImplicitReference);
            context.Writer.Write(File.IsSDKReference);
            context.Writer.Write(File.IsNotRelocatable);
            context.Writer.Write(File.IsGridTransferrableAssembly);
            context.Writer.Write(File.IsForcedCopyToBuildOutputDirectory);
            context.Writer.Write(File.IsRedirectableFrameworkReference);
            context.Writer.Write(File.IsCopiedReference);
            // A null string is written as empty, so after a round trip the value is "" rather than
            // null.
            context.Writer.Write(File.SpecifiedTargetFrameworks ?? "");

            context.Serializer.Serialize(context, Hash);
            context.Writer.Write(Version);
            context.Writer.Write(IsRelated);

            // Null properties are written as a count of zero, which Deserialize turns into an
            // empty dictionary.
            if (File.Properties == null)
            {
                context.Writer.Write(0);
                return;
            }

            // The count goes first so the reader knows how many key/value pairs follow.
            context.Writer.Write(File.Properties.Count);
            foreach (var entry in File.Properties)
            {
                                context.Writer.Write(entry.Key);
                                context.Writer.Write(entry.Value);
            }
        }
        
        public override string ToString()
        {
            // Shows no properties if Properties is null, which can happen when the file was built through the
            // constructors.
            return File.Path + ": Indirect=" + File.IsIndirectReference + " Version=" + Version + " SpecifiedTargetFrameworks=" + File.SpecifiedTargetFrameworks + " Properties=" + (File.Properties == null ? "" : File.Properties.Select(p => p.Key + " = " + p.Value).JoinAsStrings(", "));
        }
    }
}
