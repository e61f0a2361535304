/*
 * Keeps the process's memory small. The process first collects garbage and then asks Windows to
 * trim its working set. This happens once on Start and then every five minutes on a timer until
 * Stop.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace PrinterHost
{
    class MemoryHelper
    {
        /// <summary>
        /// Created with no due time or period, so it does not fire until Start calls Change.
        /// </summary>
        private static Timer _timer = new Timer(OnTimer);

        [DllImport("kernel32.dll", EntryPoint = "SetProcessWorkingSetSize",
            CharSet = CharSet.Auto, SetLastError = true)]
        private static extern Boolean SetProcessWorkingSetSize(IntPtr handle, IntPtr min, IntPtr max);

        public static void Start()
        {
            // The timer first fires one period from now. The collection below runs at once on the
            // calling thread.
            _timer.Change((int)TimeSpan.FromMinutes(5).TotalMilliseconds, (int)TimeSpan.FromMinutes(5).TotalMilliseconds);
            DoCollection();
        }

        public static void Stop()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private static void OnTimer(object val)
        {
            DoCollection();
        }

        private static void DoCollection()
        {
            GC.Collect();
            // The second Collect reclaims objects that became unreachable only after their
            // finalizers ran.
            GC.WaitForPendingFinalizers();
            GC.Collect();
            TrimWorkingSet();
        }

        private static void TrimWorkingSet()
        {
            Process p = Process.GetCurrentProcess();

            if (Environment.OSVersion.Platform == PlatformID.Win32NT) // kernel32 is Windows only
                SetProcessWorkingSetSize(p.Handle, new IntPtr(-1), new IntPtr(-1));
        }
    }
}
