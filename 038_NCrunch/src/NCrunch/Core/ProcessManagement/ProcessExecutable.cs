/*
 * Describes a process to launch. The base class holds the launch arguments, and the standard
 * subclass adds a target framework and a processor architecture. Subclasses supply the executable
 * file, the argument string and the environment variables, and they build their command line from
 * getBaseArguments.
 */
using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.Core.ProcessManagement
{
    public abstract class ProcessExecutable
    {
        protected ProcessExecutableArguments _arguments;

        public ProcessExecutable(ProcessExecutableArguments arguments)
        {
            _arguments = arguments;
        }
    }

    public abstract class StandardProcessExecutable : ProcessExecutable
    {
        protected FrameworkVersion _frameworkVersion;
        protected ProcessorArchitecture _processorArchitecture;

        public StandardProcessExecutable(FrameworkVersion? frameworkVersion, ProcessorArchitecture processorArchitecture, ProcessExecutableArguments arguments)
            : base(arguments)
        {
            _processorArchitecture = processorArchitecture;
            _arguments = arguments;
            // GetValueOrDefault evaluates its argument first, so the running runtime is probed
            // every time, but the probed version is used only when no version was passed in.
            _frameworkVersion = frameworkVersion.GetValueOrDefault(determineFrameworkVersionFromCurrentlyExecutingFramework());
        }

        private FrameworkVersion determineFrameworkVersionFromCurrentlyExecutingFramework()
        {
            // mscorlib reports major version 2 under CLR 2, which covers .NET 2.0 through 3.5; any
            // other major version is treated as 4.0.
            if(typeof(int).Assembly.GetName().Version.Major != 2)
                return FrameworkVersion.Framework4_0;
            
            return FrameworkVersion.Framework3_5;
        }

        public abstract string Arguments { get; }
        
        protected string getBaseArguments()
        {
            // The values are positional, so reordering them changes what each position means to
            // the receiver. The URI and path values are quoted so that embedded spaces survive; a
            // base directory such as C:\My Tests stays one argument.
            return string.Format("{0} \"{1}\" {2} \"{3}\" {4} \"{5}\" {6} {7} \"{8}\"",
                                  _arguments.OwnerProcessId,
                                  _arguments.CallbackUri,
                                  _arguments.ExternalProcessId,
                                  _arguments.TaskAssemblyFilePath,
                                  _arguments.TaskComponentFullName,
                                  _arguments.AppDomainBaseDirectory,
                                  _arguments.StringCachingAllowed,
                                  _arguments.InheritanceAllowedInIpc,
                                  _arguments.ConfigFilePath);
        }

        public abstract FilePath ExeFile { get; }
        public abstract IDictionary<string, string> EnvironmentVariables { get; }
    }
}
