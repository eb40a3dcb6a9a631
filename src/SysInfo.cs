/*
 * Collects a hardware and OS summary into nested dictionaries by running WMI queries through one
 * helper, which turns each result object into a property-name dictionary. S and L read those
 * dictionaries tolerantly, turning missing, null or unconvertible values into "" or 0, so one bad
 * field never aborts the summary. GPU memory prefers the registry value from VramByName, matched
 * on the adapter name, over the WMI figure. GpuUsage is a separate call that sums 3D engine
 * counters.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;

namespace Alrora
{
    // Infos matérielles via WMI (CPU, GPU, RAM, disques, OS) + VRAM réelle
    // lue dans le registre (qwMemorySize, là où Win32_VideoController
    // plafonne à 4 Go).
    public static class SysInfo
    {
        /// <summary>
        /// Any exception, such as a missing namespace or class, ends the query. Rows read before
        /// the failure are kept, so the list can be empty or partial.
        /// </summary>
        static List<Dictionary<string, object>> Query(string scope, string wql)
        {
            var list = new List<Dictionary<string, object>>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(scope, wql))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject o in results)
                    {
                        var d = new Dictionary<string, object>();
                        foreach (PropertyData p in o.Properties)
                            d[p.Name] = p.Value;
                        list.Add(d);
                        // Each result object is disposed as soon as its properties have been
                        // copied.
                        o.Dispose();
                    }
                }
            }
            catch { }
            return list;
        }

        static string S(Dictionary<string, object> d, string k)
        {
            if (!d.ContainsKey(k) || d[k] == null) return "";
            // Values are converted with Convert.ToString and trimmed, so padded names come back
            // without surrounding spaces.
            return Convert.ToString(d[k]).Trim();
        }

        static long L(Dictionary<string, object> d, string k)
        {
            // Conversion errors, such as a non-numeric string, also give 0, so callers cannot tell
            // a failed read from a real zero.
            try { return d.ContainsKey(k) && d[k] != null ? Convert.ToInt64(d[k]) : 0; }
            catch { return 0; }
        }

        // VRAM exacte par GPU depuis le registre Windows (64 bits)
        static Dictionary<string, long> VramByName()
        {
            // Keys are driver descriptions compared case-insensitively, so differently cased names
            // share one entry; a later adapter with the same description overwrites the earlier
            // one.
            var map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey cls = root.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (cls == null) return map;
                    foreach (string sub in cls.GetSubKeyNames())
                    {
                        // Only four-character subkeys such as "0000" are read, and other subkeys
                        // under the class key are skipped.
                        if (sub.Length != 4) continue;
                        using (RegistryKey k = cls.OpenSubKey(sub))
                        {
                            if (k == null) continue;
                            var desc = k.GetValue("DriverDesc") as string;
                            var sz = k.GetValue("HardwareInformation.qwMemorySize");
                            if (desc == null || sz == null) continue;
                            // The size may be stored as a 64-bit integer or as a byte array.
                            // Arrays shorter than 8 bytes, and any other type, give 0 and are not
                            // recorded.
                            long vram = sz is long ? (long)sz : (sz is byte[] && ((byte[])sz).Length >= 8
                                ? BitConverter.ToInt64((byte[])sz, 0) : 0);
                            if (vram > 0) map[desc] = vram;
                        }
                    }
                }
            }
            catch { }
            return map;
        }

        public static object Get()
        {
            var result = new Dictionary<string, object>();

            // ── CPU ──
            var cpus = Query(@"root\CIMV2", "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor");
            // Only the first processor row is used, and the cpu key is absent when the query
            // returns nothing.
            if (cpus.Count > 0)
            {
                var d = new Dictionary<string, object>();
                d["name"] = S(cpus[0], "Name");
                d["cores"] = L(cpus[0], "NumberOfCores");
                d["threads"] = L(cpus[0], "NumberOfLogicalProcessors");
                d["mhz"] = L(cpus[0], "MaxClockSpeed");
                result["cpu"] = d;
            }

            // ── GPU(s) ──
            var vram = VramByName();
            var gpus = new List<object>();
            foreach (var g in Query(@"root\CIMV2", "SELECT Name, AdapterRAM, DriverVersion, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController"))
            {
                var d = new Dictionary<string, object>();
                var name = S(g, "Name");
                d["name"] = name;
                d["driver"] = S(g, "DriverVersion");
                // Falls back to the WMI AdapterRAM figure when no registry entry has the same
                // name.
                d["vram"] = vram.ContainsKey(name) ? vram[name] : L(g, "AdapterRAM");
                d["width"] = L(g, "CurrentHorizontalResolution");
                d["height"] = L(g, "CurrentVerticalResolution");
                d["hz"] = L(g, "CurrentRefreshRate");
                gpus.Add(d);
            }
            result["gpus"] = gpus;

            // ── RAM ──
            long total = 0, speed = 0;
            int slots = 0;
            // Example: two 8 GiB modules at 3200 give a total of 17179869184, speed 3200 and
            // modules 2.
            foreach (var m in Query(@"root\CIMV2", "SELECT Capacity, Speed, ConfiguredClockSpeed FROM Win32_PhysicalMemory"))
            {
                total += L(m, "Capacity");
                slots++;
                long s = L(m, "ConfiguredClockSpeed");
                // ConfiguredClockSpeed is preferred, and a module reporting 0 there falls back to
                // Speed; the highest value across modules is kept.
                if (s == 0) s = L(m, "Speed");
                speed = Math.Max(speed, s);
            }
            // The ram entry is always present and holds zeros when the query yields nothing.
            var ram = new Dictionary<string, object>();
            ram["total"] = total;
            ram["speed"] = speed;       // MT/s
            ram["modules"] = slots;
            result["ram"] = ram;

            // ── OS ──
            var os = Query(@"root\CIMV2", "SELECT Caption, BuildNumber, Version FROM Win32_OperatingSystem");
            if (os.Count > 0)
            {
                var d = new Dictionary<string, object>();
                d["name"] = S(os[0], "Caption");
                d["build"] = S(os[0], "BuildNumber");
                d["version"] = S(os[0], "Version");
                result["os"] = d;
            }

            // ── carte mère ──
            var board = Query(@"root\CIMV2", "SELECT Manufacturer, Product FROM Win32_BaseBoard");
            if (board.Count > 0)
                result["board"] = (S(board[0], "Manufacturer") + " " + S(board[0], "Product")).Trim();

            // ── disques ──
            var disks = new List<object>();
            // This query runs in the storage namespace, not CIMV2; if it fails, the disks list is
            // simply empty.
            foreach (var p in Query(@"root\Microsoft\Windows\Storage", "SELECT FriendlyName, Size, MediaType, BusType FROM MSFT_PhysicalDisk"))
            {
                var d = new Dictionary<string, object>();
                long mt = L(p, "MediaType"), bt = L(p, "BusType");
                d["model"] = S(p, "FriendlyName");
                d["size"] = L(p, "Size");
                // MediaType: 3=HDD, 4=SSD — BusType: 17=NVMe
                d["type"] = bt == 17 ? "NVMe" : mt == 4 ? "SSD" : mt == 3 ? "HDD" : "Disque";
                disks.Add(d);
            }
            result["disks"] = disks;

            return result;
        }

        // charge GPU % via les compteurs de performance WDDM
        public static object GpuUsage()
        {
            double total = 0;
            foreach (var e in Query(@"root\CIMV2", "SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine"))
            {
                string name = S(e, "Name");
                // Only instances whose name contains engtype_3D are summed, and other engine types
                // are ignored.
                if (name.IndexOf("engtype_3D", StringComparison.OrdinalIgnoreCase) < 0) continue;
                total += L(e, "UtilizationPercentage");
            }
            // Instances are summed and then capped, so 60 + 55 gives 100; the result is a double.
            return Math.Min(100, total);
        }
    }
}
