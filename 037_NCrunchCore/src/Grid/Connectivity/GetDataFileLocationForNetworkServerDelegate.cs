/*
 * Resolves a local file path for data identified by an id coming from a grid address.
 */
using nCrunch.Common.IO;

namespace nCrunch.Core.Grid.Connectivity
{
    public delegate FilePath GetDataFileLocationForNetworkServerDelegate(string id, GridAddress address);
}
