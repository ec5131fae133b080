/*
 * Controls the Windows service named "NCrunch Grid Node Service": it reports whether the service
 * is running, starts and stops it, and waits up to a fixed timeout for it to reach Running or
 * Stopped. Changing the start mode bypasses ServiceController and goes through advapi32. It opens
 * the Service Control Manager and then the service, calls ChangeServiceConfig for the start type
 * alone, and closes both handles in reverse order.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace nCrunch.GridNode.Recycler
{
    public class NodeServiceController
    {
        /// <summary>
        /// Passed for a ChangeServiceConfig field to leave that setting as it is.
        /// </summary>
        private const uint SERVICE_NO_CHANGE                                 = 0xFFFFFFFF;
        private const uint SERVICE_QUERY_CONFIG                              = 1;
        private const uint SERVICE_CHANGE_CONFIG                             = 2;
        private const uint SC_MANAGER_ALL_ACCESS                             = 0x000F003F;

        private readonly ServiceController _service;
        /// <summary>
        /// Shared by both waits; WaitForStatus throws if the status is not reached within 60
        /// seconds.
        /// </summary>
        private readonly TimeSpan          _timeout = TimeSpan.FromMilliseconds( 60 * 1000 );

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool ChangeServiceConfig(IntPtr hService, uint nServiceType, uint nStartType, uint nErrorControl, 
                                                      string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, 
                                                      [In] char[] lpDependencies, string lpServiceStartName, string lpPassword, string lpDisplayName);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess);

        [DllImport("advapi32.dll")]
        private static extern int CloseServiceHandle(IntPtr hSCObject);

        public NodeServiceController()
        {
            _service = new ServiceController( "NCrunch Grid Node Service" );
        }

        public bool IsRunning
        {
            get
            {
                try
                {
                    // Every state other than Stopped and StopPending counts as running, including
                    // StartPending and Paused.
                    return _service.Status != ServiceControllerStatus.Stopped &&
                           _service.Status != ServiceControllerStatus.StopPending;
                }
                catch ( System.InvalidOperationException )
                {
                    // Service is not installed
                    return false;
                }
            }
        }

        public void Start()
        {
            _service.Start();
        }

        public void Stop()
        {
            _service.Stop();
        }

        public void WaitUntilStarted()
        {
            _service.WaitForStatus( ServiceControllerStatus.Running, _timeout );
        }

        public void WaitUntilStopped()
        {
            _service.WaitForStatus( ServiceControllerStatus.Stopped, _timeout );
        }

        public void ChangeStartMode(ServiceStartMode mode)
        {
            // Null machine and database names select the local machine's active service database.
            var scManagerHandle = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scManagerHandle == IntPtr.Zero)
                throw new ExternalException("Error openening Service Manager");

            string serviceName = _service.ServiceName;
            var serviceHandle = OpenService(
                    scManagerHandle,
                    serviceName,
                    SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);

            // The manager handle is already open here, so it is closed before throwing; past this
            // point the finally block closes both handles.
            if (serviceHandle == IntPtr.Zero)
            {
                CloseServiceHandle(scManagerHandle);
                throw new ExternalException("Error openening Service Manager");
            }

            try
            {
                // Only the start type changes: SERVICE_NO_CHANGE keeps the type and error control,
                // and the nulls leave path, group, tag, dependencies, account, password and
                // display name untouched. The cast relies on ServiceStartMode values matching the
                // Win32 start types, e.g. Automatic is 2 and Disabled is 4.
                bool result = ChangeServiceConfig(
                        serviceHandle,
                        SERVICE_NO_CHANGE,
                        (uint) mode,
                        SERVICE_NO_CHANGE,
                        null, null, IntPtr.Zero, null, null, null, null);

                if (result == false)
                {
                    // Reading the error straight after the call works because the import sets
                    // SetLastError.
                    var nError = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    throw new ExternalException("Could not change service start type: " 
                        + nError.Message);
                }
            }
            finally
            {
                CloseServiceHandle(serviceHandle);
                CloseServiceHandle(scManagerHandle);
            }
        }
    }
}
