/*
 * Wraps a directory path used as a workspace base, with equality and hashing based on the path's
 * string form.
 */
using nCrunch.Common.IO;

namespace nCrunch.Core.Settings
{
    public class WorkspaceBasePath
    {
        public WorkspaceBasePath(DirectoryPath directoryPath)
        {
            DirectoryPath = directoryPath;
        }

        public DirectoryPath DirectoryPath { get; private set; }

        public static WorkspaceBasePath FromString(string str)
        {
            // The input string is read as an absolute path.
            return new WorkspaceBasePath(DirectoryPath.FromAbsolutePath(str));
        }

        public override string ToString()
        {
            return DirectoryPath.ToString();
        }

        protected bool Equals(WorkspaceBasePath other)
        {
            return ToString().Equals(other.ToString());
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Requires the exact same runtime type, so a derived instance never equals a base
            // instance, even when both hold the same path.
            if (obj.GetType() != GetType())
                return false;
            return Equals((WorkspaceBasePath) obj);
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
    }
}
