/*
 * Reads, writes, deletes and lists Windows registry values in HKLM, HKCU, HKCR or HKU, always
 * through the 64-bit view. Every method opens its base key through Base and its subkey inside
 * using blocks, so both are closed even on error. Reads go through Export, which turns byte arrays
 * and DWORD or QWORD integers into plain numbers for serialization. Write does the reverse mapping
 * from the loosely typed values of a request.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Alrora
{
    // Lit/écrit le registre. Vue 64 bits forcée.
    public static class Reg
    {
        static RegistryKey Base(string hive)
        {
            // Hive names match case-insensitively; a null or unknown name throws.
            switch ((hive ?? "").ToUpperInvariant())
            {
                case "HKLM": return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                case "HKCU": return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                case "HKCR": return RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64);
                case "HKU": return RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
                default: throw new Exception("Ruche inconnue : " + hive);
            }
        }

        // Convertit une valeur .NET en type exportable vers le front.
        static object Export(object v, RegistryValueKind kind)
        {
            if (v is byte[])
            {
                List<int> arr = new List<int>();
                // Each byte becomes an int from 0 to 255, so binary data is returned as a list of
                // numbers.
                foreach (byte b in (byte[])v) arr.Add(b);
                return arr;
            }
            if (v is string[]) return v;
            // The registry returns a DWORD as a signed int. Reinterpreting it as uint makes
            // 0xFFFFFFFF read as 4294967295, not -1. A QWORD is handled the same way as ulong.
            if (kind == RegistryValueKind.DWord) return (uint)(int)v;
            if (kind == RegistryValueKind.QWord) return (ulong)(long)v;
            return v;
        }

        public static object Read(string hive, string path, string name)
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            using (RegistryKey root = Base(hive))
            using (RegistryKey key = root.OpenSubKey(path, false))
            {
                if (key == null) { r["exists"] = false; return r; }
                // Expandable strings come back as stored, with environment references unexpanded.
                // A missing key and a missing value both give exists false with no kind.
                object v = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (v == null) { r["exists"] = false; return r; }
                RegistryValueKind kind = key.GetValueKind(name);
                r["exists"] = true;
                r["kind"] = kind.ToString();
                r["value"] = Export(v, kind);
                return r;
            }
        }

        public static void Write(string hive, string path, string name, string kind, object value)
        {
            using (RegistryKey root = Base(hive))
            using (RegistryKey key = root.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (key == null) throw new Exception("Clé inaccessible : " + path);
                switch (kind)
                {
                    // Keeps the low 32 bits and stores them as signed, so 4294967295 is written as
                    // -1, the same bit pattern.
                    case "DWord": key.SetValue(name, unchecked((int)Convert.ToUInt32(Convert.ToInt64(value) & 0xFFFFFFFF)), RegistryValueKind.DWord); break;
                    // The sign is tested as a decimal so numbers above the long range still
                    // compare. Negatives are stored as long; others are reinterpreted from ulong,
                    // so 18446744073709551615 becomes -1.
                    case "QWord": key.SetValue(name, Convert.ToDecimal(value) < 0 ? Convert.ToInt64(value) : unchecked((long)Convert.ToUInt64(value)), RegistryValueKind.QWord); break;
                    case "ExpandString": key.SetValue(name, Convert.ToString(value), RegistryValueKind.ExpandString); break;
                    case "Binary":
                    {
                        List<byte> b = new List<byte>();
                        // Elements outside 0–255 make Convert.ToByte throw before anything is
                        // written.
                        foreach (object o in (System.Collections.IEnumerable)value) b.Add(Convert.ToByte(o));
                        key.SetValue(name, b.ToArray(), RegistryValueKind.Binary);
                        break;
                    }
                    case "MultiString":
                    {
                        List<string> s = new List<string>();
                        foreach (object o in (System.Collections.IEnumerable)value) s.Add(Convert.ToString(o));
                        key.SetValue(name, s.ToArray(), RegistryValueKind.MultiString);
                        break;
                    }
                    // Any other kind, including null, stores a plain string.
                    default: key.SetValue(name, Convert.ToString(value), RegistryValueKind.String); break;
                }
            }
        }

        public static void Delete(string hive, string path, string name)
        {
            using (RegistryKey root = Base(hive))
            using (RegistryKey key = root.OpenSubKey(path, true))
            {
                // A missing key or value is ignored, with no error raised.
                if (key != null) key.DeleteValue(name, false);
            }
        }

        public static object SubKeys(string hive, string path)
        {
            using (RegistryKey root = Base(hive))
            using (RegistryKey key = root.OpenSubKey(path, false))
            {
                return key == null ? new string[0] : key.GetSubKeyNames();
            }
        }

        // Énumération des valeurs d'une clé.
        public static object Values(string hive, string path)
        {
            List<object> outp = new List<object>();
            using (RegistryKey root = Base(hive))
            using (RegistryKey key = root.OpenSubKey(path, false))
            {
                if (key == null) return outp;
                foreach (string n in key.GetValueNames())
                {
                    object v = key.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    // Names whose value reads back null are left out of the list.
                    if (v == null) continue;
                    RegistryValueKind kind = key.GetValueKind(n);
                    Dictionary<string, object> o = new Dictionary<string, object>();
                    o["name"] = n;
                    o["kind"] = kind.ToString();
                    o["value"] = Export(v, kind);
                    outp.Add(o);
                }
            }
            return outp;
        }
    }
}
