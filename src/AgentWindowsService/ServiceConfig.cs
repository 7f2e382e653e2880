/*
 * Sets the service control manager's failure-recovery actions through advapi32 calls.
 * SetRestartOnFailure opens the manager and then the service, builds an unmanaged array of three
 * SC_ACTION entries and a SERVICE_FAILURE_ACTIONS structure pointing to it, and passes both to
 * ChangeServiceConfig2. The resulting rule is a restart 60 seconds after each of the first two
 * failures and no action after that. Every buffer and handle acquired along the way is released in
 * the finally block, whether or not the call succeeds.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace ZalleNo.AgentWindowsService
{
    #region ServiceController class doesn't support resetting account password - P/Invoke
    /// <summary>
    /// A class to configuring a service via P/Invoke.
    /// </summary>
    static class ServiceConfig
    {
        /// <summary>
        /// Field order must match the native structure, because sequential layout copies the fields
        /// in declaration order. RebootMessage and Command stay null, so neither a reboot message
        /// nor a command is passed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SERVICE_FAILURE_ACTIONS
        {
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 ResetPeriod;
            [MarshalAs(UnmanagedType.LPStr)]
            public String RebootMessage;
            [MarshalAs(UnmanagedType.LPStr)]
            public String Command;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 NumberActions;
            /// <summary>
            /// Holds only the address of the unmanaged SC_ACTION array, so that array must stay
            /// allocated until ChangeServiceConfig2 returns.
            /// </summary>
            public IntPtr Actions;

        }

        [Flags]
        private enum ServiceControlAccessRights : int
        {
            SC_MANAGER_CONNECT = 0x00001,
            SC_MANAGER_CREATE_SERVICE = 0x00002,
            SC_MANAGER_ENUMERATE_SERVICE = 0x00004,
            SC_MANAGER_LOCK = 0x00008,
            SC_MANAGER_QUERY_LOCK_STATUS = 0x00010,
            SC_MANAGER_MODIFY_BOOT_CONFIG = 0x00020,
            SC_MANAGER_ALL_ACCESS = 0xF003F
        }

        private enum SC_ACTION_TYPE : uint
        {
            SC_ACTION_NONE = 0,
            SC_ACTION_RESTART = 1,
            SC_ACTION_REBOOT = 2,
            SC_ACTION_RUN_COMMAND = 3
        }

        /// <summary>
        /// Two 32-bit fields make each element 8 bytes, which is the stride used when the array is
        /// written.
        /// </summary>
        private struct SC_ACTION
        {
            [MarshalAs(UnmanagedType.U4)]
            public SC_ACTION_TYPE Type;
            /// <summary>Delay in ms</summary>
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 Delay;
        }

        /// <summary>
        /// Only SERVICE_CONFIG_FAILURE_ACTIONS is used below.
        /// </summary>
        private enum ServiceConfig2InfoLevel : int
        {
            SERVICE_CONFIG_DESCRIPTION = 0x00000001,
            SERVICE_CONFIG_FAILURE_ACTIONS = 0x00000002
        }

        [Flags]
        private enum ServiceAccessRights : int
        {
            SERVICE_QUERY_CONFIG = 0x00001,
            SERVICE_CHANGE_CONFIG = 0x00002,
            SERVICE_QUERY_STATUS = 0x0004,
            SERVICE_ENUMERATE_DEPENDENTS = 0x0008,
            SERVICE_START = 0x0010,
            SERVICE_STOP = 0x0020,
            SERVICE_PAUSE_CONTINUE = 0x0040,
            SERVICE_INTERROGATE = 0x0080,
            SERVICE_USER_DEFINED_CONTROL = 0x0100,
            SERVICE_ALL_ACCESS = 0xF01FF
        }

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManager")]
        static extern IntPtr OpenSCManager(string machineName, string databaseName, ServiceControlAccessRights desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenService")]
        static extern IntPtr OpenService(IntPtr manager, string serviceName, ServiceAccessRights desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int CloseServiceHandle(IntPtr objectHandle);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2", SetLastError = true)]
        static extern int ChangeServiceConfig2(IntPtr service, ServiceConfig2InfoLevel infoLevel, IntPtr info);

        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public static void SetRestartOnFailure(string serviceName)
        {
            // Every pointer starts as IntPtr.Zero so that the finally block frees or closes only
            // what was actually acquired.
            IntPtr sc_manager = IntPtr.Zero;
            IntPtr svc_handle = IntPtr.Zero;
            IntPtr failureActionsPtr = IntPtr.Zero;

            IntPtr lpsaActions = IntPtr.Zero;
            try
            {
                // Connect access is enough to open a service handle; the rights needed for the
                // change are requested by OpenService.
                sc_manager = OpenSCManager(null, null, ServiceControlAccessRights.SC_MANAGER_CONNECT);
                // SERVICE_START is requested together with SERVICE_CHANGE_CONFIG because the
                // restart actions need start access on the handle.
                svc_handle = OpenService(sc_manager, serviceName, ServiceAccessRights.SERVICE_CHANGE_CONFIG | ServiceAccessRights.SERVICE_START);

                // Store 3 actions: 
                lpsaActions = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SC_ACTION)) * 3);

                // 1st: Restart after 60 seconds
                SC_ACTION action = new SC_ACTION() { Type = SC_ACTION_TYPE.SC_ACTION_RESTART, Delay = 60000 };
                // The last argument is false because freshly allocated memory holds no earlier
                // structure to release.
                Marshal.StructureToPtr(action, lpsaActions, false);

                // 2nd: Restart after 60 seconds
                action = new SC_ACTION() { Type = SC_ACTION_TYPE.SC_ACTION_RESTART, Delay = 60000 };
                // The address arithmetic goes through long so that the pointer can be offset. With
                // 8-byte elements the second entry starts at base plus 8.
                Marshal.StructureToPtr(action, (IntPtr)((long)lpsaActions + Marshal.SizeOf(typeof(SC_ACTION))), false);

                // 3rd: No action on further failures
                action = new SC_ACTION() { Type = SC_ACTION_TYPE.SC_ACTION_NONE, Delay = 60000 };
                // The third entry starts at base plus 16, the last slot of the 24-byte buffer.
                Marshal.StructureToPtr(action, (IntPtr)((long)lpsaActions + (Marshal.SizeOf(typeof(SC_ACTION)) * 2)), false);

                // Create structure to hold info about all 3 actions
                SERVICE_FAILURE_ACTIONS ServiceFailureActions = new SERVICE_FAILURE_ACTIONS();
                ServiceFailureActions.ResetPeriod = 0; // Don't reset the failure counter
                ServiceFailureActions.NumberActions = 3; // We are sending 3 actions
                ServiceFailureActions.Actions = lpsaActions;

                // Convert the structure to intptr 
                failureActionsPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_FAILURE_ACTIONS)));
                // The managed structure is copied into unmanaged memory, including the Actions
                // address, because ChangeServiceConfig2 takes a raw pointer.
                Marshal.StructureToPtr(ServiceFailureActions, failureActionsPtr, false);

                // Make the change api call 
                int result = ChangeServiceConfig2(svc_handle, ServiceConfig2InfoLevel.SERVICE_CONFIG_FAILURE_ACTIONS, failureActionsPtr);

                // Check if this worked
                if (result == 0)
                {
                    // Marshal.GetLastWin32Error can return the error code because the import sets
                    // SetLastError. A failed OpenService leaves a zero handle, and that failure
                    // also surfaces here.
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to change the Service configuration.");
                }
            }
            finally
            {
                // Cleanup: free the buffers and close the handles
                if (failureActionsPtr != IntPtr.Zero)
                {
                    // Both buffers are freed whether or not the call succeeded.
                    Marshal.FreeHGlobal(failureActionsPtr);
                }
                if (lpsaActions != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(lpsaActions);
                }
                if (svc_handle != IntPtr.Zero)
                {
                    // The service handle is closed before the manager handle it was opened from.
                    CloseServiceHandle(svc_handle);
                    svc_handle = IntPtr.Zero;
                }
                if (sc_manager != IntPtr.Zero)
                {
                    CloseServiceHandle(sc_manager);
                    sc_manager = IntPtr.Zero;
                }
            }
        }
    }
    #endregion
}
