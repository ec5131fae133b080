/*
 * Immutable bundle of the values needed to launch an external task process and let it call back to
 * its owner; each value is fixed by the constructor and only read afterwards.
 */
using nCrunch.Common.IO;

namespace nCrunch.Core.ProcessManagement
{
    public class ProcessExecutableArguments
    {
        /// <summary>
        /// Values are stored exactly as given, with no checks, so null strings or paths pass
        /// straight through.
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

        /// <summary>
        /// The private setters are only used by the constructor, so an instance never changes after
        /// creation.
        /// </summary>
        public int OwnerProcessId { get; private set; }
        public string CallbackUri { get; private set; }
        public string ExternalProcessId { get; private set; }
        public FilePath TaskAssemblyFilePath { get; private set; }
        public string TaskComponentFullName { get; private set; }
        public DirectoryPath AppDomainBaseDirectory { get; private set; }
        /// <summary>
        /// The constructor takes stringCachingAllowed before inheritanceAllowedInIpc, the reverse
        /// of the order here, so positional callers must follow the constructor.
        /// </summary>
        public bool InheritanceAllowedInIpc { get; private set; }
        public bool StringCachingAllowed { get; private set; }
        public FilePath ConfigFilePath { get; private set; }
    }
}
