/*
 * Builds and holds the MSTest test context object handed to test code. The constructor loads the
 * framework assembly named by an MSTestNames set and finds its outcome enum type.
 * CreateStandardContext then fills an MSTestContext with run, deployment, results and log
 * directories under one root, creates them, mirrors the paths into its Properties dictionary and
 * wraps the context in a DynamicProxy. ContextProxy, CurrentContext,
 * FixtureIdsUsingDeploymentItems and the directory properties stay null until
 * CreateStandardContext runs, so it must be called before they are read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Net;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSTest.Integration
{
    public class MSTestInterceptingContext
    {
        private MSTestContext _context;
        /// <summary>
        /// Proxy over _context created by _dynamicProxy and exposed through ContextProxy.
        /// </summary>
        private object _proxy;
        private DynamicProxy _dynamicProxy;

        public MSTestInterceptingContext(MSTestNames names, DynamicProxy dynamicProxy)
        {
            _dynamicProxy = dynamicProxy;

            var assembly = CustomAssemblyResolver.ResolveAssembly(new ParsedAssemblyName(names.UnitTestAssemblyFileName));
            // Resolved here because CreateStandardContext parses "Unknown" into this enum type for
            // the initial outcome.
            UnitTestOutcomeType = assembly.GetType(names.UnitTestOutcomeType);
        }

        public object ContextProxy
        {
            get { return _proxy; }
        }

        public Type UnitTestOutcomeType { get; private set; }

        public MSTestContext CurrentContext
        {
            get
            {
                return _context;
            }
        }

        public HashSet<TestName> FixtureIdsUsingDeploymentItems { get; private set; }

        private void createCancellationToken()
        {
            // Looks CancellationTokenSource up by name in the assembly holding string and assigns
            // it only when found, leaving the context's token source unset otherwise; it must run
            // after _context is created.
            var cancellationTokenSourceType = ExecutionPlatform.GetAssembly(typeof(string)).GetType("System.Threading.CancellationTokenSource");
            if (cancellationTokenSourceType != null)
            {
                _context.CancellationTokenSource = Activator.CreateInstance(cancellationTokenSourceType);
            }
        }

        public void CreateStandardContext(DirectoryPath testWorkingDirectory, string testRootDirectory, IDEVersion ideVersion, HashSet<TestName> fixtureIdsUsingDeploymentItems)
        {
            IdeVersion = ideVersion;
            FixtureIdsUsingDeploymentItems = fixtureIdsUsingDeploymentItems;
            var workerName = Dns.GetHostName().ToUpper();

            _context = new MSTestContext();
            // With root C:\T and host box the paths become TestDir C:\T, deployment C:\T\Out,
            // results C:\T\In and logs C:\T\In\BOX, since the host name is upper-cased.
            _context.TestDir = _context.TestRunDirectory = testRootDirectory;
            _context.DeploymentDirectory = _context.TestDeploymentDir = testRootDirectory + @"\Out";
            _context.ResultsDirectory = testRootDirectory + @"\In";
            _context.TestLogsDir = _context.TestRunResultsDirectory = testRootDirectory + @"\In\" + workerName;
            _context.CurrentTestOutcome = Enum.Parse(UnitTestOutcomeType, "Unknown");
            _context.TestName = "Unknown";

            // VS2012 and later use the shared In folder for results and the process base directory
            // as the runtime directory; earlier versions get agent properties, a results folder
            // under a fresh GUID and the deployment folder as the runtime directory.
            if ((int)ideVersion >= (int)IDEVersion.VS2012)
            {
                _context.TestResultsDirectory = testRootDirectory + @"\In";
                ensureDirectoryExists(_context.TestResultsDirectory);
                TestRuntimeDirectory = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                _context.Properties["AgentWeighting"] = 100;
                _context.Properties["ControllerName"] = workerName;
                _context.Properties["TotalAgents"] = 1;
                _context.Properties["AgentName"] = workerName;
                _context.Properties["AgentId"] = 1;
                _context.TestResultsDirectory = testRootDirectory + @"\In\" + Guid.NewGuid() + @"\" + workerName;
                TestRuntimeDirectory = _context.DeploymentDirectory;
            }
            TestDeploymentDirectory = _context.DeploymentDirectory;

            ensureDirectoryExists(_context.TestDir);
            ensureDirectoryExists(_context.DeploymentDirectory);
            ensureDirectoryExists(_context.ResultsDirectory);
            ensureDirectoryExists(_context.TestDeploymentDir);
            ensureDirectoryExists(_context.TestLogsDir);

            // Mirrors each path into Properties so code reading the dictionary sees the same
            // values as the typed members.
            _context.Properties["ResultsDirectory"] = _context.ResultsDirectory;
            _context.Properties["TestResultsDirectory"] = _context.TestResultsDirectory;
            _context.Properties["TestDeploymentDir"] = _context.TestDeploymentDir;
            _context.Properties["TestLogsDir"] = _context.TestLogsDir;
            _context.Properties["TestDir"] = _context.TestDir;
            _context.Properties["TestRunDirectory"] = _context.TestRunDirectory;
            _context.Properties["DeploymentDirectory"] = _context.DeploymentDirectory;
            _context.Properties["TestRunResultsDirectory"] = _context.TestRunResultsDirectory;

            createCancellationToken();

            // Created last so the proxy wraps a context whose paths, outcome and token source are
            // already set.
            _proxy = _dynamicProxy.CreateProxyInstance(_context);
        }

        public IDEVersion IdeVersion { get; private set; }

        private void ensureDirectoryExists(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
                Directory.CreateDirectory(directoryPath);
        }

        public string TestRuntimeDirectory { get; private set; }

        public string TestDeploymentDirectory { get; private set; }
    }
}
