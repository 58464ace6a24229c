// Stand-in for System.ServiceProcess.ServiceController on machines without the Windows service
// control manager: it asks stubs/advapi32.c, the stand-in SCM, and has only the members that
// Environment calls.
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace System.ServiceProcess
{
    /// <summary>
    /// Only two of the library's seven states exist here, with the library's values, so pending and
    /// paused states cannot be represented.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(string lpServiceName);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatus(IntPtr hService, out ServiceControllerStatus status);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool StartService(IntPtr hService);

        private class ServiceSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public ServiceSafeHandle(IntPtr handle) : base(true)
            {
                SetHandle(handle);
            }

            // The stand-in's handles hold nothing that needs closing.
            protected override bool ReleaseHandle()
            {
                return true;
            }
        }

        private string name;
        private bool statusRead;
        private ServiceControllerStatus status;

        public ServiceController(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Invalid service name.", "name");
            this.name = name;
        }

        public SafeHandle ServiceHandle
        {
            get
            {
                IntPtr handle = OpenService(name);
                if (handle == IntPtr.Zero)
                    throw new InvalidOperationException("Cannot open service " + name + ".", new Win32Exception(Marshal.GetLastWin32Error()));
                return new ServiceSafeHandle(handle);
            }
        }

        // Read once and kept until Refresh().
        public ServiceControllerStatus Status
        {
            get
            {
                if (!statusRead)
                {
                    // The query's result is not checked, so a failed query returns the earlier or
                    // default value, whereas the library throws InvalidOperationException.
                    QueryServiceStatus(ServiceHandle.DangerousGetHandle(), out status);
                    statusRead = true;
                }
                return status;
            }
        }

        public void Refresh()
        {
            statusRead = false;
        }

        public void Start()
        {
            if (!StartService(ServiceHandle.DangerousGetHandle()))
                throw new InvalidOperationException("Cannot start service " + name + ".", new Win32Exception(Marshal.GetLastWin32Error()));
        }
    }
}
