using System;

namespace nCrunch.Core.Grid
{
    /// <summary>
    /// Identifies the client a task or workspace belongs to: the local client, or a remote client
    /// served by a grid node. It is kept as text in workspaces (Workspace.GridClientId).
    /// </summary>
    [Serializable]
    public class GridClientId
    {
        public static readonly GridClientId Local = new GridClientId("Local");

        private readonly string _id;

        public GridClientId(string id)
        {
            _id = id;
        }

        public override string ToString()
        {
            return _id;
        }

        public override bool Equals(object obj)
        {
            var that = obj as GridClientId;
            return that != null && that._id == _id;
        }

        public override int GetHashCode()
        {
            return _id == null ? 0 : _id.GetHashCode();
        }

        public static bool operator ==(GridClientId a, GridClientId b)
        {
            return Equals(a, b);
        }

        public static bool operator !=(GridClientId a, GridClientId b)
        {
            return !Equals(a, b);
        }
    }
}
