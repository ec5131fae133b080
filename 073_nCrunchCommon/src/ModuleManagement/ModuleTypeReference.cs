/*
 * Carries an assembly path and a type name between processes, and keeps the loaded Type in each
 * process without sending it. A reference built from a Type starts with that Type cached. One
 * built from a path and name, or deserialized, loads the assembly through ExecutionPlatform on the
 * first ResolvedType access.
 */
using System;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;

namespace nCrunch.Common.ModuleManagement
{
    /// <summary>
    /// Names a type by the assembly file it lives in and its full name, so it can be passed to
    /// another process and loaded there. The type is loaded on first use of ResolvedType.
    /// </summary>
    [Serializable]
    public class ModuleTypeReference : ISelfSerializable
    {
        [NonSerialized]
        private Type _resolvedType;

        protected ModuleTypeReference()
        {
        }

        public ModuleTypeReference(FilePath assemblyFilePath, string typeName)
        {
            AssemblyFilePath = assemblyFilePath;
            TypeName = typeName;
        }

        /// <summary>
        /// GetLocationOnDisk(true) throws FileNotFoundException when the assembly has no file on
        /// disk, so a type from an assembly built in memory cannot be referenced this way.
        /// </summary>
        public ModuleTypeReference(Type type) : this(ExecutionPlatform.GetAssembly(type).GetLocationOnDisk(true), type.FullName)
        {
            _resolvedType = type;
        }

        public FilePath AssemblyFilePath { get; private set; }

        public string TypeName { get; private set; }

        public Type ResolvedType
        {
            get
            {
                if (_resolvedType == null)
                {
                    var assembly = ExecutionPlatform.LoadAssembly(AssemblyFilePath);
                    // Passing true makes GetType throw when the assembly has no type of that name,
                    // instead of returning null.
                    _resolvedType = assembly.GetType(TypeName, true);
                }

                return _resolvedType;
            }
        }

        public virtual void Serialize(SerializationContext context)
        {
            // Deserialize reads the fields in this same order, path then name, so the two methods
            // must change together.
            context.Serializer.SerializeKnownType<FilePath>(context, AssemblyFilePath, true);
            context.Serializer.SerializeKnownType<string>(context, TypeName, true);
        }

        public virtual void Deserialize(DeserializationContext context)
        {
            AssemblyFilePath = context.Serializer.DeserializeKnownType<FilePath>(context, true);
            TypeName = context.Serializer.DeserializeKnownType<string>(context, true);
        }

        public override bool Equals(object obj)
        {
            var other = obj as ModuleTypeReference;
            // The runtime types must match exactly, so an instance of a subclass never equals an
            // instance of this base class.
            return other != null && other.GetType() == GetType() && other.TypeName == TypeName && other.AssemblyFilePath == AssemblyFilePath;
        }

        public override int GetHashCode()
        {
            return (TypeName ?? string.Empty).GetHashCode();
        }

        public override string ToString()
        {
            return TypeName + " (" + AssemblyFilePath + ")";
        }
    }
}
