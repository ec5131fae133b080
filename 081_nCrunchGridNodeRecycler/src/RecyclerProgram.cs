/*
 * Entry point of the recycler process, which is started with a directive, the grid node's process
 * id and a path. It waits for that node process to exit, then kills every process whose
 * NCrunch.MasterProcessId environment variable equals the node's id. Depending on the directive,
 * it then restarts the Windows service or relaunches a console program at the given path. On
 * Windows it waits on a kernel process handle, and under Mono it polls /proc.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Gapotchenko.FX.Diagnostics;
using Microsoft.Win32.SafeHandles;

namespace nCrunch.GridNode.Recycler
{
    public class RecyclerProgram
    {
        private static void Main( string[] args )
        {
            // Fewer than three arguments means the program was not started by a recycler launch,
            // so it only prints a notice.
            if ( args.Length < 3 )
            {
                Console.WriteLine( "This application is for internal NCrunch use only" );
                return;
            }

            try
            {
                var directive = args[0];
                var nodeProcessId = int.Parse( args[1] );
                var sourceProcess = args[2];

                // Directives are compared exactly and case-sensitively; an unknown one does
                // nothing.
                if ( directive == "cleanup" )
                    cleanUpNodeProcess( nodeProcessId );

                if ( directive == "recycleservice" )
                    restartNodeService( nodeProcessId );

                if ( directive == "recycleconsole" )
                {
                    cleanUpNodeProcess( nodeProcessId );
                    restartNodeConsoleProgram( sourceProcess );
                }
            }
            catch ( Exception ex )
            {
                // Any failure, such as a non-numeric id that int.Parse rejects, is printed and the
                // window is held open until a key is pressed.
                Console.WriteLine( ex );
                Console.ReadKey();
            }
        }

        private static void restartNodeService( int nodeProcessId )
        {
            Console.WriteLine( "(Re)starting NCrunch Grid Node Service ..." );
            var nodeService = new NodeServiceController();
            if ( nodeService.IsRunning )
            {
                try
                {
                    nodeService.Stop();
                    nodeService.WaitUntilStopped();
                }
                catch
                {
                    // Okay, it seems we're no longer allowed to control the service from this user account...
                    // Take matters into our own hands and kill the service process
                    try
                    {
                        // Fallback when stopping fails: this kills the first process with this
                        // name, and if none exists First throws and the empty catch ignores it.
                        var serviceProcess = Process.GetProcessesByName( "NCrunch.GridNode.Service" ).First();
                        serviceProcess.Kill();
                    }
                    catch
                    {
                    }
                }                
            }

            // Runs whether or not the service was stopped, and blocks until the node process has
            // exited.
            cleanUpNodeProcess( nodeProcessId );
            Thread.Sleep(10000);

            nodeService.Start();
        }

        private static void restartNodeConsoleProgram( string consoleAppPath )
        {
            Console.WriteLine( "Restarting NCrunch console process: " + consoleAppPath );
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(consoleAppPath)
                {
                    WorkingDirectory = Path.GetDirectoryName(consoleAppPath),
                    UseShellExecute = true,
                    RedirectStandardOutput = false,
                    RedirectStandardError = false,
                }
            };

            process.Start();
        }

        private static void cleanUpNodeProcess( int nodeProcessId )
        {
            Console.WriteLine( "Initialising process tree cleanup" );
            // kernel32 exists only on Windows, and Mono can wait only for its own children: there
            // the node is gone once /proc no longer lists it.
            var waitHandle = Type.GetType( "Mono.Runtime" ) == null ? new RecyclingProcessWaitHandle( nodeProcessId ) : null;
            Console.WriteLine( "Waiting for NCrunch Grid Node process to terminate" );
            if ( waitHandle != null )
                waitHandle.WaitOne();
            else
                while ( Directory.Exists( "/proc/" + nodeProcessId ) )
                    Thread.Sleep( 100 );

            // Each match is killed only if it is still alive. Failures, such as an exit in between
            // or denied access, are ignored so that one process cannot stop the rest.
            foreach ( var childProcess in GetAllProcessesFromNCrunchTree( nodeProcessId ) )
                try
                {
                    if ( !childProcess.HasExited )
                    {
                        Console.WriteLine( "Killing process: " + childProcess.ProcessName + " (" + childProcess.Id + ")" );
                        childProcess.Kill();
                    }
                }
                catch
                {
                }

            Console.WriteLine("Process tree cleanup complete");
        }

        /// <summary>
        /// Scans every process and reads its environment; a process belongs to master 4242 when
        /// NCrunch.MasterProcessId is exactly "4242". The empty catch skips processes whose
        /// environment cannot be read.
        /// </summary>
        public static Process[] GetAllProcessesFromNCrunchTree( int masterProcessId )
        {
            var matchingProcesses = new List<Process>();
            string masterPIDString = masterProcessId.ToString();

            foreach ( var process in Process.GetProcesses() )
                try
                {
                    var environ = process.ReadEnvironmentVariables();
                    foreach ( var key in environ.Keys )
                        if ( key.ToString() == "NCrunch.MasterProcessId" )
                            if ( environ[key.ToString()] == masterPIDString )
                                matchingProcesses.Add( process );
                }
                catch
                {
                }

            return matchingProcesses.ToArray();
        }

        /// <summary>
        /// Wraps a process handle, which the kernel signals when that process exits, so WaitOne
        /// returns once the node is gone.
        /// </summary>
        private class RecyclingProcessWaitHandle : WaitHandle
        {
            [Flags]
            private enum ProcessAccessFlags : uint
            {
                Synchronize = 0x00100000,
            }

            [DllImport("kernel32.dll")]
            private static extern IntPtr OpenProcess( ProcessAccessFlags processAccess, bool bInheritHandle, int processId );

            public RecyclingProcessWaitHandle( int processId)
            {
                // SYNCHRONIZE is the only access requested, which is all that waiting needs.
                var processHandle = OpenProcess( ProcessAccessFlags.Synchronize, false, processId );
                // No handle means the process is already gone, so the wait is signalled at once.
                if ( processHandle == IntPtr.Zero )
                {
                    SafeWaitHandle = new ManualResetEvent( true ).SafeWaitHandle;
                    return;
                }
                // ownsHandle makes the SafeWaitHandle close the process handle when it is
                // released.
                SafeWaitHandle = new SafeWaitHandle( processHandle, ownsHandle: true );
            }
        }
    }
}
