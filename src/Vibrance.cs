/*
 * Controls digital vibrance on NVIDIA displays by resolving functions through the driver library's
 * query-interface entry point and wrapping them as delegates. Load resolves them once and caches
 * the outcome. Get and Set both enumerate display handles and read the current level, min and max
 * before reporting or writing. Set maps a 50–100 percent slider onto 0..max and returns a fresh
 * Get.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Alrora
{
    // Vibrance numérique NVIDIA via nvapi64.dll : chemin non documenté.
    // 50 % du curseur = neutre.
    public static class Vibrance
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int InitDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int EnumDisplayDelegate(int index, ref IntPtr handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int GetDvcDelegate(IntPtr handle, int output, ref DVC info);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int SetDvcDelegate(IntPtr handle, int output, int level);

        [StructLayout(LayoutKind.Sequential)]
        struct DVC
        {
            public uint version;
            public int current;
            public int min;
            public int max;
        }

        [DllImport("nvapi64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvapi_QueryInterface")]
        static extern IntPtr QueryInterface(uint id);

        static EnumDisplayDelegate enumDisplay;
        static GetDvcDelegate getDvc;
        static SetDvcDelegate setDvc;
        /// <summary>
        /// Set before the first attempt, so a failed load is never retried for the life of the
        /// process.
        /// </summary>
        static bool loaded = false;

        static bool Load()
        {
            // Later calls report success only if the enumeration delegate was resolved; a failed
            // init leaves it null.
            if (loaded) return enumDisplay != null;
            loaded = true;
            try
            {
                var init = (InitDelegate)Marshal.GetDelegateForFunctionPointer(
                    QueryInterface(0x0150E828), typeof(InitDelegate));
                if (init() != 0) return false;
                enumDisplay = (EnumDisplayDelegate)Marshal.GetDelegateForFunctionPointer(
                    QueryInterface(0x9ABDD40D), typeof(EnumDisplayDelegate));
                getDvc = (GetDvcDelegate)Marshal.GetDelegateForFunctionPointer(
                    QueryInterface(0x4085DE45), typeof(GetDvcDelegate));
                setDvc = (SetDvcDelegate)Marshal.GetDelegateForFunctionPointer(
                    QueryInterface(0x172409B4), typeof(SetDvcDelegate));
                return true;
            }
            catch { enumDisplay = null; return false; }
        }

        static List<IntPtr> Handles()
        {
            var list = new List<IntPtr>();
            // Asks for at most 8 handles and stops at the first nonzero status.
            for (int i = 0; i < 8; i++)
            {
                IntPtr h = IntPtr.Zero;
                if (enumDisplay(i, ref h) != 0) break;
                list.Add(h);
            }
            return list;
        }

        public static object Get()
        {
            var d = new Dictionary<string, object>();
            d["supported"] = false;
            if (!Load()) return d;
            foreach (IntPtr h in Handles())
            {
                // The version word combines the structure size in its low bits with 1 in bit 16.
                var info = new DVC { version = (uint)(Marshal.SizeOf(typeof(DVC)) | (1 << 16)) };
                // Only the first handle that answers is reported, and output 0 is always the one
                // queried.
                if (getDvc(h, 0, ref info) == 0)
                {
                    d["supported"] = true;
                    d["level"] = info.current;
                    d["min"] = info.min;
                    // The percent computed next maps 0..max onto 50..100: with max 63, level 0
                    // gives 50, level 32 gives 50 + round(25.4) = 75, and level 63 gives 100.
                    d["max"] = info.max;
                    // 50 % du curseur = neutre (0), proportionnel au niveau courant
                    d["percent"] = info.max > 0
                        ? 50 + (int)Math.Round(info.current * 50.0 / info.max) : 50;
                    return d;
                }
            }
            return d;
        }

        public static object Set(int percent)
        {
            if (!Load()) throw new Exception("Vibrance numérique disponible uniquement avec une carte NVIDIA.");
            // Requests under 50 are raised to 50, which is neutral, so no level below zero is ever
            // written.
            percent = Math.Max(50, Math.Min(100, percent));
            int applied = 0;
            foreach (IntPtr h in Handles())
            {
                var info = new DVC { version = (uint)(Marshal.SizeOf(typeof(DVC)) | (1 << 16)) };
                // Displays whose level cannot be read are skipped, since max is needed to scale
                // the request.
                if (getDvc(h, 0, ref info) != 0) continue;
                // Example: percent 75 with max 63 gives 0.5 × 63 = 31.5, which rounds to 32
                // because Math.Round takes halves to the even neighbour.
                int level = (int)Math.Round((percent - 50) / 50.0 * info.max);
                if (setDvc(h, 0, level) == 0) applied++;
            }
            // Throws only when no display accepted the level; partial success still returns
            // normally.
            if (applied == 0) throw new Exception("Impossible de régler la vibrance sur cet écran.");
            // The returned read reflects only the first display that answers.
            return Get();
        }
    }
}
