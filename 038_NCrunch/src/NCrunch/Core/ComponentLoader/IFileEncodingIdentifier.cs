/*
 * Declares a contract for working out which text encoding a file uses.
 */
using System.Text;

namespace nCrunch.Core.ComponentLoader
{
    public interface IFileEncodingIdentifier
    {
        Encoding IdentifyFileEncoding(string filePath);
    }
}
