/*
 * Lists the processes that hold a path open by asking the Windows Restart Manager in rstrtmgr.dll.
 * The code starts a session, registers the path as its only resource, and calls RmGetList until
 * the buffer is large enough. It then turns each reported process id into a Process. The session
 * is ended in a finally block, and a Restart Manager error or a missing library gives an empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace nCrunch.Common.IO
{
    public abstract partial class DiskPath
    {
        public DateTime GetCreationTime()
        {
            // Local time, unlike the UTC file-time values kept by DiskPathAttributeData.
            return File.GetCreationTime(_path);
        }

        /// <summary>
        /// The processes holding the file open, found through the Windows Restart Manager. Empty
        /// when none is found or the platform has no Restart Manager.
        /// </summary>
        public IList<Process> GetProcessesLockingThisFile()
        {
            var processes = new List<Process>();

            try
            {
                uint sessionHandle;
                // A non-zero result is a Win32 error; the fresh GUID gives each call its own
                // session key.
                if (RmStartSession(out sessionHandle, 0, Guid.NewGuid().ToString()) != 0)
                    return processes;

                try
                {
                    // Registers only this one file, with no applications or services, so the list
                    // holds only the file's holders.
                    if (RmRegisterResources(sessionHandle, 1, new[] { _path }, 0, null, 0, null) != 0)
                        return processes;

                    uint needed, count = 0, rebootReasons;
                    RM_PROCESS_INFO[] infos = null;
                    int result;

                    // The first call with no room reports how many entries are needed.
                    while ((result = RmGetList(sessionHandle, out needed, ref count, infos, out rebootReasons)) == ErrorMoreData)
                    {
                        // The array is sized to needed and the call retried; the loop repeats if
                        // more processes appeared between calls.
                        count = needed;
                        infos = new RM_PROCESS_INFO[count];
                    }

                    // infos stays null when the first call succeeds, which means no process holds
                    // the file.
                    if (result != 0 || infos == null)
                        return processes;

                    // After success, count holds the number of entries actually filled, which may
                    // be fewer than the array length.
                    for (var i = 0; i < count; i++)
                    {
                        try
                        {
                            processes.Add(Process.GetProcessById(infos[i].Process.dwProcessId));
                        }
                        catch (ArgumentException)
                        {
                            // The process ended since the list was taken.
                        }
                    }
                }
                finally
                {
                    // Runs on the early returns too, so no session is left open.
                    RmEndSession(sessionHandle);
                }
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
            }

            return processes;
        }

        /// <summary>
        /// Win32 ERROR_MORE_DATA, returned by RmGetList while the supplied array is too small.
        /// </summary>
        private const int ErrorMoreData = 234;

        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        /// <summary>
        /// Field order, the fixed string lengths and Unicode marshalling must match the native
        /// structure, or every field after a mismatch is read from the wrong offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            /// <summary>
            /// Marshalled as the four-byte Win32 BOOL.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames, uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo, [In, Out] RM_PROCESS_INFO[] rgAffectedApps, out uint lpdwRebootReasons);
    }
}
