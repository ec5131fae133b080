/*
 * Launches this assembly as a separate process that cleans up or restarts the grid node, passing a
 * directive, the current process id and a path, which the program's Main reads as its three
 * arguments.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace nCrunch.GridNode.Recycler
{
    public class GridNodeServiceRecycler : IGridNodeServiceRecycler
    {
        /// <summary>
        /// Never cleared, so only the first call on an instance launches anything.
        /// </summary>
        private bool _cleanupInProgress = false;

        protected void executeRecycler( string directive, string sourceProcess )
        {
            if (_cleanupInProgress)
                return;
            _cleanupInProgress = true;

            var process = new Process
            {
                StartInfo = new ProcessStartInfo(typeof(GridNodeServiceRecycler).Assembly.Location)
                {
                    WorkingDirectory = Path.GetDirectoryName(GetType().Assembly.Location),
                    WindowStyle = ProcessWindowStyle.Normal,
                    CreateNoWindow = false,
                    UseShellExecute = false,
                    RedirectStandardOutput = false,
                    RedirectStandardError = false,
                    Arguments = directive + " " + Process.GetCurrentProcess().Id + " \"" + sourceProcess + "\""
                }
            };

            // Blanking the inherited marker keeps the recycler out of the process tree it later
            // kills.
            process.StartInfo.EnvironmentVariables["NCrunch.MasterProcessId"] = "";
            process.Start();
        }

        public virtual void RecycleService()
        {
            executeRecycler( "recycleservice", GetType().Assembly.Location );
        }

        public void CleanUpGridNode()
        {
            executeRecycler( "cleanup", GetType().Assembly.Location );
        }
    }
}
