/*
 * Contract for finding a proxy process file from referenced assembly paths.
 */
using System.Collections.Generic;
using nCrunch.Common.IO;

namespace nCrunch.Core;

public interface IProxyTestProcessLocator
{
    FilePath LocateProxyProcess(IList<FilePath> referencedAssemblyFilePaths);
}
