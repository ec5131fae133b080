using System;

namespace nCrunch.Core.Grid
{
    /// <summary>
    /// The client a grid node is serving: where it connects from and the user it runs as.
    /// </summary>
    [Serializable]
    public class GridClientDescription
    {
        public GridClientDescription(GridAddress address, string userName)
        {
            Address = address;
            UserName = userName;
        }

        public GridAddress Address { get; private set; }

        public string UserName { get; private set; }

        public override string ToString()
        {
            return UserName + "@" + Address;
        }
    }
}
