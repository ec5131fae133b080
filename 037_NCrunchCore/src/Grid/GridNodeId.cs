using System;
using nCrunch.Common.Buffering;

namespace nCrunch.Core.Grid
{
    /// <summary>
    /// Identifies the machine a task ran on. Ids compare by node name alone, so an id built from a
    /// name only (the machine part null) matches the node's full id.
    /// </summary>
    [Serializable]
    public class GridNodeId
    {
        public static readonly GridNodeId Local = new GridNodeId(null, "(local)");

        public GridNodeId(string machineName, string name)
        {
            MachineName = machineName;
            Name = name;
        }

        public string MachineName { get; private set; }

        public string Name { get; private set; }

        public static GridNodeId Read(BufferReader reader)
        {
            return new GridNodeId(reader.ReadNullableString(), reader.ReadNullableString());
        }

        public void Write(BufferWriter writer)
        {
            writer.WriteNullableString(MachineName);
            writer.WriteNullableString(Name);
        }

        public override string ToString()
        {
            return Name;
        }

        public override bool Equals(object obj)
        {
            var that = obj as GridNodeId;
            return that != null && string.Equals(that.Name, Name, StringComparison.CurrentCultureIgnoreCase);
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : StringComparer.CurrentCultureIgnoreCase.GetHashCode(Name);
        }

        public static bool operator ==(GridNodeId a, GridNodeId b)
        {
            return Equals(a, b);
        }

        public static bool operator !=(GridNodeId a, GridNodeId b)
        {
            return !Equals(a, b);
        }
    }
}
