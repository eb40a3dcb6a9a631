/*
 * Wraps native Windows calls for two jobs: requesting a system timer resolution and freeing
 * physical memory. The timer part keeps the last requested value in static fields, so a new
 * request or ResetTimer can first withdraw it through the same ntdll call with set=false. The
 * memory part snapshots global memory status and enables privileges on the process token. It then
 * trims the working set of each process it can open, optionally purges the standby list, and
 * reports the before/after difference as a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Alrora
{
    public static class Native
    {
        // ─── timer ────────────────────────────────────────────
        static bool timerSet = false;
        /// <summary>
        /// Holds the value passed with the last request and only means something while timerSet is
        /// true.
        /// </summary>
        static uint timerValue = 0;

        [DllImport("ntdll.dll")]
        static extern int NtSetTimerResolution(uint desired, bool set, out uint current);
        [DllImport("ntdll.dll")]
        static extern int NtQueryTimerResolution(out uint min, out uint max, out uint current);

        public static object GetTimer()
        {
            uint min, max, cur;
            // The status code is ignored, so the reported values are whatever the out parameters
            // hold.
            NtQueryTimerResolution(out min, out max, out cur);
            return new Dictionary<string, object> {
                { "min", min }, { "max", max }, { "current", cur },
                { "active", timerSet }, { "requested", timerValue }
            };
        }

        public static object SetTimer(uint value)
        {
            uint cur;
            // Withdraws the previous request with its own value before making a new one, so
            // requests from this process do not pile up.
            if (timerSet)
                NtSetTimerResolution(timerValue, false, out cur);
            uint min, max, c;
            NtQueryTimerResolution(out min, out max, out c);
            // Values below the reported max are raised to it, so max is the lowest accepted
            // request; for example, with max 5000 a request of 1000 becomes 5000.
            if (value < max) value = max;
            NtSetTimerResolution(value, true, out cur);
            // The state is updated even if the set call failed, because its result is not checked.
            timerSet = true;
            timerValue = value;
            return GetTimer();
        }

        // remet à la résolution par défaut du système
        public static void ResetTimer()
        {
            if (!timerSet) return;
            uint cur;
            // Withdraws using the stored value, so the release matches the request that was made.
            NtSetTimerResolution(timerValue, false, out cur);
            timerSet = false;
        }

        // ─── mémoire ──────────────────────────────────────────
        [DllImport("psapi.dll")]
        static extern bool EmptyWorkingSet(IntPtr h);
        [DllImport("kernel32.dll")]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);
        // commande de liste de pages de mémoire système (purge du standby)
        [DllImport("ntdll.dll")]
        static extern int NtSetSystemInformation(int infoClass, ref int info, int length);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        class MEMORYSTATUSEX
        {
            /// <summary>
            /// The size field must hold the structure's size before the call, so it is set at
            /// construction. Because the type is a class, it is passed by reference and filled in
            /// place.
            /// </summary>
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
            public ulong ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX m);

        public static object MemStatus()
        {
            var m = new MEMORYSTATUSEX();
            GlobalMemoryStatusEx(m);
            return new Dictionary<string, object> {
                { "total", m.ullTotalPhys }, { "avail", m.ullAvailPhys },
                { "load", m.dwMemoryLoad }
            };
        }

        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentProcess();
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr h, uint access, out IntPtr token);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool LookupPrivilegeValue(string sys, string name, out long luid);
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct TokenPriv { public int Count; public long Luid; public int Attr; }
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll,
            ref TokenPriv state, int len, IntPtr prev, IntPtr retLen);

        static void EnablePrivilege(string name)
        {
            IntPtr token;
            // Every failure here is silent, and the token handle is closed only when it was
            // opened.
            if (!OpenProcessToken(GetCurrentProcess(), 0x0020 | 0x0008, out token)) return;
            long luid;
            if (LookupPrivilegeValue(null, name, out luid))
            {
                var tp = new TokenPriv { Count = 1, Luid = luid, Attr = 0x2 };
                AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            }
            CloseHandle(token);
        }

        // vide le cache de tous les processus, puis purge le cache standby du système
        public static object CleanMemory(bool standby)
        {
            var before = new MEMORYSTATUSEX();
            GlobalMemoryStatusEx(before);

            // The privileges are enabled before other processes are opened. Each call may fail
            // quietly, in which case fewer processes can be opened.
            EnablePrivilege("SeDebugPrivilege");
            EnablePrivilege("SeIncreaseQuotaPrivilege");
            EnablePrivilege("SeProfileSingleProcessPrivilege");

            int emptied = 0;
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // Ids 0 through 4 are skipped; the continue still runs the finally block, so
                    // the Process object is disposed.
                    if (p.Id <= 4) continue;
                    IntPtr h = OpenProcess(0x0100 | 0x0400, false, p.Id);
                    if (h != IntPtr.Zero)
                    {
                        // Only successful trims are counted, and processes that cannot be opened
                        // are passed over without error.
                        if (EmptyWorkingSet(h)) emptied++;
                        CloseHandle(h);
                    }
                }
                catch { }
                finally { p.Dispose(); }
            }

            bool standbyDone = false;
            if (standby)
            {
                // SystemMemoryListInformation / MemoryPurgeStandbyList
                int cmd = 4;
                // Any nonzero status leaves standbyPurged false.
                standbyDone = NtSetSystemInformation(80, ref cmd, 4) == 0;
            }

            // The second snapshot is taken 400 ms after the trims and the purge.
            System.Threading.Thread.Sleep(400);

            var after = new MEMORYSTATUSEX();
            GlobalMemoryStatusEx(after);
            // freed is clamped at 0 because the fields are unsigned. If available memory dropped
            // from 2,000 to 1,800 MB, the subtraction would wrap around instead of going negative.
            return new Dictionary<string, object> {
                { "before", before.ullAvailPhys },
                { "after", after.ullAvailPhys },
                { "total", after.ullTotalPhys },
                { "freed", after.ullAvailPhys > before.ullAvailPhys ? after.ullAvailPhys - before.ullAvailPhys : 0 },
                { "processes", emptied },
                { "standbyPurged", standbyDone }
            };
        }
    }
}
