/*
 * Declares how a Process is created from a loader, an executable description and a proxy process
 * file path.
 */
using System.Diagnostics;
using nCrunch.Common.IO;

namespace nCrunch.Core.ProcessManagement
{
    public interface IProcessFactory
    {
	    Process CreateProcess(IProcessLoader processLoader, ProcessExecutable executable, FilePath proxyProcessFilePath);
    }
}
