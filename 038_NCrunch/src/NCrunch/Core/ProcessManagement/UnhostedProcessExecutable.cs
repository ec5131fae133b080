/*
 * Describes a test execution host that is launched directly. It passes the caller's environment
 * variables through and uses the base argument string unchanged. It derives the executable path
 * from the framework, the architecture, an optional title and the working directory, and it
 * recomputes that path on every ExeFile read.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.Core.ProcessManagement
{
    public class UnhostedProcessExecutable : StandardProcessExecutable
    {
        /// <summary>
        /// EnvironmentVariables returns this same dictionary instance, so changes to it are seen
        /// through the property.
        /// </summary>
        private IDictionary<string, string> _environmentVariables;
        private string _exeTitle;
        private DirectoryPath _workingDirectory;

        public UnhostedProcessExecutable(FrameworkVersion? frameworkVersion, ProcessorArchitecture processorArchitecture, ProcessExecutableArguments arguments, string exeTitle, IDictionary<string, string> environmentVariables, DirectoryPath workingDirectory) : base(frameworkVersion, processorArchitecture, arguments)
        {
            _workingDirectory = workingDirectory;
            _exeTitle = exeTitle;
            _environmentVariables = environmentVariables;
        }

        public override IDictionary<string, string> EnvironmentVariables
        {
            get { return _environmentVariables; }
        }

        public override FilePath ExeFile
        {
            get { return getTestExecutionHostFile(_frameworkVersion, _processorArchitecture); }
        }

        public override string Arguments
        {
            get { return getBaseArguments(); }
        }

        private FilePath getTestExecutionHostFile(FrameworkVersion frameworkVersion, ProcessorArchitecture processorArchitecture)
        {
            // A null directory given at construction falls back to the globally registered working
            // directory.
            var workingDirectory = _workingDirectory ?? ServiceLocator.Get<IWorkingDirectory>().Value;

            string hostName = null;
            // Any framework without a case leaves hostName null, and concatenation treats null as
            // empty, so the name then starts with 4.0_.
            switch (frameworkVersion)
            {
                case FrameworkVersion.Net35:
                    hostName = "TestExecutionHost_netfx35_";
                    break;
                case FrameworkVersion.Net40:
                    hostName = "TestExecutionHost_netfx40_";
                    break;
                case FrameworkVersion.SilverLight40:
                    hostName = "TestExecutionHost_silverlight_";
                    break;
                case FrameworkVersion.WindowsPhone7:
                    hostName = "TestExecutionHost_wp70_";
                    break;
                case FrameworkVersion.Mono2:
                    hostName = "TestExecutionHost_mono2_";
                    break;
                case FrameworkVersion.Mono2StaticRuntime:
                    hostName = "TestExecutionHost_mono2staticruntime_";
                    break;
                case FrameworkVersion.WindowsPhone8:
                    hostName = "TestExecutionHost_wp80_";
                    break;
                case FrameworkVersion.SilterLight50:
                    hostName = "TestExecutionHost_silverlight50_";
                    break;
            }

            // The 4.0_ segment is the same for every framework. For example, Net35 with
            // architecture value X yields TestExecutionHost_netfx35_4.0_X, using the enum value's
            // name.
            var assemblyName = hostName + "4.0_" + processorArchitecture;

            // With no title, the host is in a TestExecutionHost subfolder. With title Alpha, the
            // path is SupportFiles/TestExecutionHost/Alpha/ followed by the assembly name and
            // .exe.
            return _exeTitle.IsEmptyOrNull() ? workingDirectory.GetFile(@"TestExecutionHost\" + assemblyName + ".exe", false) : workingDirectory.GetFile("SupportFiles/TestExecutionHost/" + _exeTitle +"/" + assemblyName + ".exe", false);
        }
    }
}
