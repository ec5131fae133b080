/*
 * Identifies a project component by a name string compared without regard to case. The hash is
 * computed once from the lowercased name and cached. Equals checks that hash before a
 * case-insensitive current-culture comparison. Serialization writes only the name, and Deserialize
 * recomputes the hash.
 */
using System;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;

namespace nCrunch.Common
{
    [Serializable]
    public struct ComponentUniqueName : IComparable<ComponentUniqueName>, ISelfSerializable
    {
        public static readonly ComponentUniqueName Empty = new ComponentUniqueName(string.Empty);

        private string _uniqueName;
        private int _hashCode;

        public void Deserialize(DeserializationContext context)
        {
            _uniqueName = context.Serializer.DeserializeKnownType<string>(context, true, false);
            // A null name leaves the hash at zero.
            if (_uniqueName != null)
                _hashCode = _uniqueName.ToLower().GetHashCode();
        }

        public void Serialize(SerializationContext context)
        {
            context.Serializer.SerializeKnownType(context, _uniqueName, true, false);
        }

        /// <summary>
        /// Uses the project path relative to the solution directory when both share a root,
        /// otherwise the absolute path. A target framework is appended after a colon, so one
        /// project built for two frameworks yields two distinct names.
        /// </summary>
        public ComponentUniqueName(FilePath projectFilePath, DirectoryPath solutionDirectory, string targetFramework = null)
        {
            if (projectFilePath.Root != solutionDirectory.Root)
                _uniqueName = projectFilePath.AbsolutePath;
            else
                _uniqueName = projectFilePath.MakeRelativeTo(solutionDirectory);

            if (targetFramework != null)
                _uniqueName = _uniqueName + ":" + targetFramework;

            _hashCode = _uniqueName.ToLower().GetHashCode();
        }

        public ComponentUniqueName(string uniqueName)
        {
            _uniqueName = uniqueName;
            _hashCode = _uniqueName.ToLower().GetHashCode();
        }

        public void AddToHash(ref FNV64 hash)
        {
            // The FNV hash is fed the name as stored, not the lowercased form that GetHashCode
            // uses.
            hash.AddToHash(_uniqueName);
        }

        public override int GetHashCode()
        {
            return _hashCode;
        }

        public int CompareTo(ComponentUniqueName other)
        {
            return string.Compare(_uniqueName, other._uniqueName, true);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is ComponentUniqueName))
                return false;

            var other = (ComponentUniqueName)obj;

            // A differing cached hash returns false without comparing the strings.
            if (other._hashCode != _hashCode)
                return false;

            return string.Equals(_uniqueName, other._uniqueName, StringComparison.CurrentCultureIgnoreCase);
        }

        public static bool operator ==(ComponentUniqueName objectA, ComponentUniqueName objectB)
        {
            return objectA.Equals(objectB);
        }

        public static bool operator !=(ComponentUniqueName objectA, ComponentUniqueName objectB)
        {
            return !(objectA == objectB);
        }

        public override string ToString()
        {
            // A default-constructed value has a null name and a zero hash, and prints as "(null)".
            if (_uniqueName == null)
                return "(null)";

            return _uniqueName;
        }
    }
}
