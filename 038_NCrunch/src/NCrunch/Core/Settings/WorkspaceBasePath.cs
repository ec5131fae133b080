/*
 * Wraps a directory path as a workspace base path whose identity is its string form. The hash is
 * taken from that same string, so two instances built from the same path text are equal and hash
 * alike.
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
            // The input is taken as an absolute path.
            return new WorkspaceBasePath(DirectoryPath.FromAbsolutePath(str));
        }

        public override string ToString()
        {
            return DirectoryPath.ToString();
        }

        protected bool Equals(WorkspaceBasePath other)
        {
            // string.Equals here compares ordinally, so paths differing only in letter case are
            // not equal.
            return ToString().Equals(other.ToString());
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact same runtime type, so a subclass instance never equals a base
            // instance with the same path.
            if (obj.GetType() != GetType()) return false;
            return Equals((WorkspaceBasePath)obj);
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
    }
}
