/*
 * Contract for working out which text encoding a file uses.
 */
using System.Text;
using nCrunch.Common.IO;

namespace nCrunch.Client.ComponentLoader
{
    public interface IFileEncodingIdentifier
    {
        Encoding IdentifyFileEncoding( FilePath filePath );
    }
}
