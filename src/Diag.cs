/*
 * Reads memory-module and video-controller details through WMI and samples per-process CPU use,
 * returning nested dictionaries and lists ready to serialize. Query runs a WQL statement and
 * copies every property of each result into a dictionary. S and L then read those dictionaries,
 * turning a missing, null or unconvertible field into an empty string or zero. Memory derives a
 * rated speed from each part number through GuessRated, and Gpu reformats the driver date and
 * version. TopProcesses blocks its thread for about one second between two samples.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace Alrora
{
    // Diagnostics système en lecture seule (WMI).
    // Un champ absent donne une valeur vide, pas une exception.
    public static class Diag
    {
        /// <summary>
        /// Every failure, from connecting to the namespace to enumerating results, is swallowed, so
        /// callers get an empty or partly filled list instead of an exception.
        /// </summary>
        static List<Dictionary<string, object>> Query(string scope, string wql)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope, wql))
                using (ManagementObjectCollection c = s.Get())
                    foreach (ManagementObject o in c)
                    {
                        Dictionary<string, object> d = new Dictionary<string, object>();
                        // All properties are copied by name, so later lookups no longer need the
                        // WMI object, which is disposed right after.
                        foreach (PropertyData p in o.Properties) d[p.Name] = p.Value;
                        list.Add(d);
                        o.Dispose();
                    }
            }
            catch { }
            return list;
        }

        static string S(Dictionary<string, object> d, string k)
        {
            return d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]).Trim() : "";
        }

        static long L(Dictionary<string, object> d, string k)
        {
            // Zero stands for absent, null, or not convertible to a 64-bit integer.
            try { return d.ContainsKey(k) && d[k] != null ? Convert.ToInt64(d[k]) : 0; } catch { return 0; }
        }

        public static object Memory()
        {
            List<object> modules = new List<object>();
            long configured = 0, jedec = 0, rated = 0;
            int type = 0;
            foreach (Dictionary<string, object> p in Query("root\\CIMV2", "SELECT Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, PartNumber, Manufacturer FROM Win32_PhysicalMemory"))
            {
                Dictionary<string, object> m = new Dictionary<string, object>();
                string part = S(p, "PartNumber");
                long speed = L(p, "Speed");
                long cfg = L(p, "ConfiguredClockSpeed");
                int t = (int)L(p, "SMBIOSMemoryType");
                long guess = GuessRated(part, t);
                m["part"] = part;
                m["maker"] = S(p, "Manufacturer");
                m["capacity"] = L(p, "Capacity");
                m["speed"] = speed;
                m["configured"] = cfg;
                m["rated"] = guess;
                modules.Add(m);
                // Keeps the lowest configured speed. A zero at any point is replaced by the next
                // module's value, so readings 3200, 0, 2933 end at 2933.
                configured = configured == 0 ? cfg : Math.Min(configured, cfg);
                jedec = Math.Max(jedec, speed);
                rated = Math.Max(rated, guess);
                // The last module reporting a nonzero SMBIOS type sets the label. Only 34, 26 and
                // 24 map to a name; anything else becomes an empty string.
                if (t != 0) type = t;
            }
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["modules"] = modules;
            r["configured"] = configured;
            r["jedec"] = jedec;
            r["rated"] = rated;
            r["type"] = type == 34 ? "DDR5" : type == 26 ? "DDR4" : type == 24 ? "DDR3" : "";
            return r;
        }

        // Le modèle encode en général le débit réel (MT/s) dans le numéro.
        static long GuessRated(string part, int type)
        {
            if (string.IsNullOrEmpty(part)) return 0;
            part = part.ToUpperInvariant();
            long min = type == 34 ? 4800 : 2133, max = type == 34 ? 9600 : 5333;
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(part, @"(\d{4})"))
            {
                long v = long.Parse(m.Groups[1].Value);
                // && binds tighter than ||, so a four-digit group is accepted if it is a multiple
                // of 100 within the range, or if it equals one of the four listed values whatever
                // the range. For "ABC3200C16" with type 26, "3200" is returned.
                if (v >= min && v <= max && v % 100 == 0 || v == 2666 || v == 3466 || v == 3733 || v == 4266) return v;
            }
            // Code type "60C30" : débit en centaines suivi de la latence
            System.Text.RegularExpressions.Match c = System.Text.RegularExpressions.Regex.Match(part, @"(\d{2})C\d{2}");
            if (c.Success)
            {
                // "KF560C30" has no four-digit group, so this pattern matches "60C30" and gives
                // 6000. That value is kept for type 34, whose range is 4800–9600, and rejected as
                // 0 otherwise.
                long v = long.Parse(c.Groups[1].Value) * 100;
                if (v >= min && v <= max) return v;
            }
            return 0;
        }

        public static object Gpu()
        {
            List<object> list = new List<object>();
            foreach (Dictionary<string, object> g in Query("root\\CIMV2", "SELECT Name, DriverVersion, DriverDate, PNPDeviceID FROM Win32_VideoController"))
            {
                Dictionary<string, object> o = new Dictionary<string, object>();
                o["name"] = S(g, "Name");
                o["driver"] = S(g, "DriverVersion");
                o["pnp"] = S(g, "PNPDeviceID");
                string ds = S(g, "DriverDate");
                try
                {
                    // The first eight characters are read as year, month and day and turned into
                    // milliseconds since the Unix epoch at UTC midnight. Shorter or unparsable
                    // text gives null.
                    o["driverDate"] = ds.Length >= 8
                        ? new DateTime(int.Parse(ds.Substring(0, 4)), int.Parse(ds.Substring(4, 2)), int.Parse(ds.Substring(6, 2)), 0, 0, 0, DateTimeKind.Utc).Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds
                        : (object)null;
                }
                catch { o["driverDate"] = null; }
                // Version marketing NVIDIA : 32.0.15.9186 → 591.86
                string dv = S(g, "DriverVersion");
                // Keeps the last digit of the third field and both digit pairs of the fourth.
                // "32.0.15.9186" yields "5", "91" and "86", which are joined as "591.86".
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(dv, @"\d+\.\d+\.\d(\d)\.(\d{2})(\d{2})$");
                if (((string)o["name"]).IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0 && m.Success)
                    o["nvidia"] = m.Groups[1].Value + m.Groups[2].Value + "." + m.Groups[3].Value;
                list.Add(o);
            }
            return list;
        }

        // Consommation CPU par processus (2 échantillons espacés d'1 s).
        public static object TopProcesses(int count)
        {
            Dictionary<int, TimeSpan> first = new Dictionary<int, TimeSpan>();
            foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcesses())
                try { first[p.Id] = p.TotalProcessorTime; } catch { } finally { p.Dispose(); }
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            System.Threading.Thread.Sleep(1000);
            // Available CPU time is wall time times logical processors. For 1000 ms on 8
            // processors that is 8000 ms, so a process that used 2000 ms scores 25.0.
            double wallMs = sw.Elapsed.TotalMilliseconds * Environment.ProcessorCount;

            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcesses())
                try
                {
                    // Process IDs of 4 or less, processes absent from the first sample, and
                    // processes that throw on access are all skipped.
                    if (p.Id <= 4 || !first.ContainsKey(p.Id)) continue;
                    double pct = (p.TotalProcessorTime - first[p.Id]).TotalMilliseconds / wallMs * 100.0;
                    Dictionary<string, object> d = new Dictionary<string, object>();
                    d["name"] = p.ProcessName + ".exe";
                    d["pid"] = p.Id;
                    d["cpu"] = Math.Round(pct, 1);
                    d["memory"] = p.WorkingSet64;
                    list.Add(d);
                }
                catch { } finally { p.Dispose(); }
            list.Sort(delegate(Dictionary<string, object> a, Dictionary<string, object> b) { return ((double)b["cpu"]).CompareTo((double)a["cpu"]); });
            // A count above the list size returns the whole list; a negative count makes GetRange
            // throw.
            return list.GetRange(0, Math.Min(count, list.Count));
        }
    }
}
