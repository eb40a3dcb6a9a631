/*
 * Lists, inspects, reprioritises and terminates processes, mixing .NET Process calls with a
 * limited-access native handle for the image path. Info reuses ImagePath, and every Process object
 * obtained is disposed after use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Alrora
{
    public static class Procs
    {
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);

        // liste complète via .NET : pas besoin de psapi
        public static object List()
        {
            var procs = new List<object>();
            // A process whose properties throw, for example one that exits during the loop, is
            // left out; each kept name gets ".exe" appended.
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    procs.Add(new Dictionary<string, object> {
                        { "pid", p.Id }, { "name", p.ProcessName + ".exe" }
                    });
                }
                catch { }
                finally { p.Dispose(); }
            }
            return procs;
        }

        public static string ImagePath(int pid)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            // Returns null when the process cannot be opened with limited query access.
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                // size goes in as the buffer capacity in characters and comes back as the number
                // of characters written, which bounds ToString.
                int size = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
            }
            finally { CloseHandle(h); }
        }

        public static object Info(int pid)
        {
            var d = new Dictionary<string, object>();
            // The path is set before the try, so it is present (possibly null) even when the
            // process lookup fails.
            d["path"] = ImagePath(pid);
            try
            {
                using (Process p = Process.GetProcessById(pid))
                {
                    d["title"] = p.MainWindowTitle;
                    d["memory"] = p.WorkingSet64;
                }
            }
            catch { d["title"] = ""; }
            return d;
        }

        // Idle, BelowNormal, Normal, AboveNormal ou RealTime
        public static object SetPriority(int pid, string level)
        {
            // An invalid or exited pid makes GetProcessById throw, and the exception reaches the
            // caller.
            using (Process p = Process.GetProcessById(pid))
            {
                ProcessPriorityClass pc;
                switch (level)
                {
                    case "Idle": pc = ProcessPriorityClass.Idle; break;
                    case "BelowNormal": pc = ProcessPriorityClass.BelowNormal; break;
                    case "Normal": pc = ProcessPriorityClass.Normal; break;
                    case "AboveNormal": pc = ProcessPriorityClass.AboveNormal; break;
                    // "RealTime" and any unrecognised level both map to High, not to the RealTime
                    // class.
                    case "RealTime": pc = ProcessPriorityClass.High; break;
                    default: pc = ProcessPriorityClass.High; break;
                }
                p.PriorityClass = pc;
                // The class is read back, so the caller sees the value the system now holds.
                return p.PriorityClass.ToString();
            }
        }

        // liste de noms ("skype.exe"), on retire l'extension : .NET veut le nom nu
        public static object Kill(List<string> names)
        {
            int n = 0;
            foreach (string raw in names)
            {
                // The suffix is stripped case-insensitively, so "Skype.EXE" becomes "Skype"; names
                // without the suffix are used as given.
                string name = raw.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    ? raw.Substring(0, raw.Length - 4) : raw;
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    // Counts every instance killed across all names; processes that refuse or have
                    // already exited are skipped silently.
                    try { p.Kill(); n++; }
                    catch { }
                    finally { p.Dispose(); }
                }
            }
            return n;
        }
    }
}
