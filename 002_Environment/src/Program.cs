/*
 * Checks two named Windows services and one service's chain of first dependencies, then tries to
 * start that service and reports the outcome as the process exit code. Each service whose start
 * type is disabled is switched to manual start through the Win32 configuration calls declared
 * below, following first dependencies up to two levels deep. The main service is then started. If
 * starting throws, its account is changed to LocalSystem and the start is tried once more. Repair
 * polls the status and returns 2 when the service runs, 1 when an exception is raised, and 0 when
 * it is still not running after the wait.
 */
using System;

using System.ServiceProcess;
using System.Threading;
using System.Runtime.InteropServices;

namespace Environment
{
    class Program
    {
        /// <summary>
        /// IsDisable calls this twice: first with no buffer to learn the size needed, then with a
        /// buffer of that size.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool QueryServiceConfig(IntPtr hService, IntPtr intPtrQueryConfig, uint cbBufSize, out uint pcbBytesNeeded);

        /// <summary>
        /// Passing 0xFFFFFFFF for a numeric setting or null for a string leaves that setting
        /// unchanged. ChangeStatusMode and ChangeServiceObjectSecurity both rely on this.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool ChangeServiceConfig(IntPtr hService,
            uint nServiceType,
            uint nStartType,
            uint nErrorControl,
            string lpBinaryPathName,
            string lpLoadOrderGroup,
            uint lpdwTagId,
            string lpDependencies,
            string lpServiceStartName,
            string lpPassword,
            string lpDisplayName);

        [StructLayout(LayoutKind.Sequential)]
        public class ACL
        {
            [MarshalAs(UnmanagedType.U1)]
            private byte AclRevision;
            [MarshalAs(UnmanagedType.U1)]
            private byte Sbz1;
            [MarshalAs(UnmanagedType.U2)]
            private UInt16 AclSize;
            [MarshalAs(UnmanagedType.U2)]
            private UInt16 AceCount;
            [MarshalAs(UnmanagedType.U2)]
            private UInt16 Sbz2;
        };

        [StructLayout(LayoutKind.Sequential)]
        public class SECURITY_DESCRIPTOR
        {
            [MarshalAs(UnmanagedType.U1)]
            private byte Revision;
            [MarshalAs(UnmanagedType.U1)]
            private byte Sbz1;
            [MarshalAs(UnmanagedType.U2)]
            private UInt16 Control;
            [MarshalAs(UnmanagedType.U4)]
            private uint Owner;
            [MarshalAs(UnmanagedType.U4)]
            private uint Group;
            [MarshalAs(UnmanagedType.U4)]
            private uint Sacl;
            [MarshalAs(UnmanagedType.U4)]
            private uint Dacl;
        };

        /// <summary>
        /// Mirrors the native record that QueryServiceConfig fills. Its string fields point into
        /// the same buffer and are copied into managed strings when marshaled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class QUERY_SERVICE_CONFIG
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint dwServiceType;
            [MarshalAs(UnmanagedType.U4)]
            public uint dwStartType;
            [MarshalAs(UnmanagedType.U4)]
            public uint dwErrorControl;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpBinaryPathName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpLoadOrderGroup;
            [MarshalAs(UnmanagedType.U4)]
            public uint dwTagID;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpDependencies;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpServiceStartName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpDisplayName;

        };

        /// <summary>
        /// Fills config with the service's current configuration and returns true only for start
        /// type 4, the disabled value. Callers reuse the filled config both for the change and for
        /// the dependency lookup.
        /// </summary>
        private static bool IsDisable(ServiceController svc, ref QUERY_SERVICE_CONFIG config)
        {
            uint bytesNeeded = 0;
            // With no buffer and a zero size, the call only writes the required byte count, which
            // sizes the allocation below.
            QueryServiceConfig(svc.ServiceHandle.DangerousGetHandle(), IntPtr.Zero, 0, out bytesNeeded);
            IntPtr ptr = Marshal.AllocHGlobal((int)bytesNeeded);
            QueryServiceConfig(svc.ServiceHandle.DangerousGetHandle(), ptr, bytesNeeded, out bytesNeeded);
            // The strings are copied out of the buffer here, before it is freed, so config stays
            // usable after FreeHGlobal.
            Marshal.PtrToStructure(ptr, config);
            Marshal.FreeHGlobal(ptr);
            if (config.dwStartType == 4)
                return true;
            return false;
        }

        /// <summary>
        /// Rewrites the configuration with only the start type replaced by nMode. Every other field
        /// is passed back as it was queried, but for the dependencies and the password: null leaves
        /// them unchanged, as the query holds only the first dependency and no password.
        /// </summary>
        private static void ChangeStatusMode(ServiceController svc,
         QUERY_SERVICE_CONFIG config,uint nMode)
        {
            ChangeServiceConfig(svc.ServiceHandle.DangerousGetHandle(),
                config.dwServiceType,
                nMode, 
                config.dwErrorControl,
                config.lpBinaryPathName,
                config.lpLoadOrderGroup,
                config.dwTagID,
                null,
                config.lpServiceStartName,
                null,
                config.lpDisplayName);
        }

        /// <summary>
        /// The service named by the first dependency, or null when there is none or it names a
        /// load order group, which starts with '+'.
        /// </summary>
        private static ServiceController DependencyOf(QUERY_SERVICE_CONFIG config)
        {
            if (string.IsNullOrEmpty(config.lpDependencies) || config.lpDependencies[0] == '+')
                return null;
            return new ServiceController(config.lpDependencies);
        }

        /// <summary>
        /// Enables the main service, its first dependency, that dependency's own first dependency
        /// and a second named service, then starts the main service. Exceptions from opening a
        /// service during the enabling steps fall outside the try and reach Main.
        /// </summary>
        private static int Repair()
        {
            // 启动 zune serive 
            int ret = 0;

            // ZuneNetworkSvc 服务状态
            ServiceController svc1 = new ServiceController("ZuneNetworkSvc");
            // IsDisable fills config1 whether or not the service is disabled, so DependencyOf
            // below sees the real dependencies.
            QUERY_SERVICE_CONFIG config1 = new QUERY_SERVICE_CONFIG();
            if (IsDisable(svc1, ref config1))
            {
                ChangeStatusMode(svc1, config1, 3);
            }

            // When svc2 is null, config2 keeps its null fields, so DependencyOf(config2) returns
            // null and the third level is skipped.
            QUERY_SERVICE_CONFIG config2 = new QUERY_SERVICE_CONFIG();
            ServiceController svc2 = DependencyOf(config1);
            if (svc2 != null)
            {
                if (IsDisable(svc2, ref config2))
                {
                    ChangeStatusMode(svc2, config2, 3);
                }
            }
            
            ServiceController svc3 = DependencyOf(config2);
            if (svc3 != null)
            {
                QUERY_SERVICE_CONFIG config3 = new QUERY_SERVICE_CONFIG();
                if (IsDisable(svc3, ref config3))
                {
                    ChangeStatusMode(svc3, config3, 3);
                }
            }

           // WMZuneComm 服务
            ServiceController svc4 = new ServiceController("WMZuneComm");
            if (svc4 != null)
            {
                QUERY_SERVICE_CONFIG config4 = new QUERY_SERVICE_CONFIG();
                if (IsDisable(svc4, ref config4))
                {
                    ChangeStatusMode(svc4, config4, 3);
                }
            }

            // ret starts at 0 and stays there if the loop below never sees Running.
            try
            {
                if (svc1.Status != ServiceControllerStatus.Running)
                {
                    try
                    {
                        svc1.Start();
                    }
                    catch (System.Exception)
                    {
                        // A first start failure is handled by switching the account to LocalSystem
                        // and retrying. If the retry throws as well, the outer catch turns that
                        // into 1.
                        ChangeServiceObjectSecurity(svc1);
                        // change to local system
                        svc1.Start();
                    }
                    // Polls once a second, four times. A service that needs more than about four
                    // seconds to reach Running therefore returns 0 rather than 2. Refresh is
                    // needed because Status is cached.
                    for (int i = 0; i < 4; i++)
                    {
                        Thread.Sleep(1000);
                        svc1.Refresh();
                        if (svc1.Status == ServiceControllerStatus.Running)
                        {
                            ret = 2;
                            break;
                        }
                    }
                }
                else
                {
                    ret = 2;
                }
            }
            catch (System.Exception)
            {
                ret = 1;
            }
        
            return ret;
        }

  
        /// <summary>
        /// Changes only the logon account, to LocalSystem with an empty password. Type, start mode,
        /// error control, path, group, dependencies and display name are left as they are.
        /// </summary>
        static private void ChangeServiceObjectSecurity(ServiceController svc)
        {
            ChangeServiceConfig(svc.ServiceHandle.DangerousGetHandle(),
                                                         0xFFFFFFFF, // dont change
                                                         0xFFFFFFFF, // dont change
                                                         0xFFFFFFFF, // dont change
                                                         null,
                                                         null,
                                                         0,
                                                         null,
                                                         "NT AUTHORITY\\LocalSystem", // service account
                                                         "",
                                                         null);
        }
        
        static void Main(string[] args)
        {
            int ret;
            try
            {
                ret = Repair();
            }
            catch (InvalidOperationException)
            {
                // A service that is not installed cannot be opened; that counts as a failure.
                ret = 1;
            }
            // Exit ends the process with ret as its exit code, the program's only report of the
            // outcome.
            System.Environment.Exit(ret);
        }
    }
}
