/*
 * Read-only bundle of the values a task process receives at launch: owner process id, callback
 * address, external process id, task assembly and component name, app-domain base directory, IPC
 * options and config file. Each value is set once by the constructor and exposed through getters
 * with private setters.
 */
using nCrunch.Common.IO;

namespace nCrunch.Core.ProcessManagement
{
    public class ProcessExecutableArguments
    {
        /// <summary>
        /// The constructor takes stringCachingAllowed before inheritanceAllowedInIpc, the reverse
        /// of the property order below, so match the arguments by name when calling it.
        /// </summary>
        public ProcessExecutableArguments(int ownerProcessId, string callbackUri, string externalProcessId, FilePath taskAssemblyFilePath, string taskComponentFullName, DirectoryPath appDomainBaseDirectory, bool stringCachingAllowed, bool inheritanceAllowedInIpc, FilePath configFilePath)
        {
            OwnerProcessId = ownerProcessId;
            CallbackUri = callbackUri;
            ExternalProcessId = externalProcessId;
            TaskAssemblyFilePath = taskAssemblyFilePath;
            TaskComponentFullName = taskComponentFullName;
            AppDomainBaseDirectory = appDomainBaseDirectory;
            StringCachingAllowed = stringCachingAllowed;
            InheritanceAllowedInIpc = inheritanceAllowedInIpc;
            ConfigFilePath = configFilePath;
        }

        public int OwnerProcessId { get; private set; }
        public string CallbackUri { get; private set; }
        public string ExternalProcessId { get; private set; }
        public FilePath TaskAssemblyFilePath { get; private set; }
        public string TaskComponentFullName { get; private set; }
        public DirectoryPath AppDomainBaseDirectory { get; private set; }
        public bool InheritanceAllowedInIpc { get; private set; }
        public bool StringCachingAllowed { get; private set; }
        public FilePath ConfigFilePath { get; private set; }
    }
}
