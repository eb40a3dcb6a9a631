/*
 * Reads and raises the refresh rate of each attached screen through the user32 display-settings
 * calls. Read takes a screen's current mode. It then walks every mode the driver lists for that
 * screen, keeps the highest frequency at the same width and height, and returns both in one
 * dictionary. List runs Read over Screen.AllScreens. SetMaxRefresh reuses Read's dictionary to
 * build a mode with only width, height and frequency marked, applies it, and answers with a fresh
 * List so the caller sees the rates after the change.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Alrora
{
    // Fréquence de rafraîchissement des écrans actifs (user32, paramètres d'affichage).
    public static class Displays
    {
        const int ENUM_CURRENT_SETTINGS = -1;
        /// <summary>
        /// Set in dmFields, these flags tell ChangeDisplaySettingsEx which members carry values for
        /// the new mode.
        /// </summary>
        const int DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000, DM_DISPLAYFREQUENCY = 0x400000;
        const uint CDS_UPDATEREGISTRY = 1;

        /// <summary>
        /// Display variant of the native DEVMODE. Only the resolution and frequency are read or
        /// written; dmSize must hold the struct size before each call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public ushort dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields;
            public int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public ushort dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE dm);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int ChangeDisplaySettingsEx(string device, ref DEVMODE dm, IntPtr hwnd, uint flags, IntPtr param);

        static DEVMODE NewMode()
        {
            // EnumDisplaySettings reads dmSize to learn how large a structure it was given, so
            // every DEVMODE here is built by this helper.
            return new DEVMODE { dmSize = (ushort)Marshal.SizeOf(typeof(DEVMODE)) };
        }

        // mode courant + fréquence la plus haute permise à la résolution courante
        static Dictionary<string, object> Read(string dev)
        {
            DEVMODE cur = NewMode();
            if (!EnumDisplaySettings(dev, ENUM_CURRENT_SETTINGS, ref cur)) return null;
            // Starting from the current rate keeps maxHz at or above hz. With modes 1920x1080 at
            // 60 (current) and 144, and 2560x1440 at 240, maxHz is 144, since the 240 Hz mode has
            // another resolution.
            int best = cur.dmDisplayFrequency;
            DEVMODE m = NewMode();
            // Indexes run from 0 until EnumDisplaySettings returns false past the last mode, and
            // each pass gets a freshly built struct.
            for (int i = 0; EnumDisplaySettings(dev, i, ref m); i++)
            {
                if (m.dmPelsWidth == cur.dmPelsWidth && m.dmPelsHeight == cur.dmPelsHeight)
                    best = Math.Max(best, m.dmDisplayFrequency);
                m = NewMode();
            }
            return new Dictionary<string, object> {
                { "device", dev }, { "width", cur.dmPelsWidth }, { "height", cur.dmPelsHeight },
                { "hz", cur.dmDisplayFrequency }, { "maxHz", best }
            };
        }

        public static object List()
        {
            var list = new List<object>();
            // Un écran dont le mode courant est illisible est ignoré.
            foreach (Screen s in Screen.AllScreens)
            {
                var d = Read(s.DeviceName);
                if (d != null) list.Add(d);
            }
            return list;
        }

        // device null = tous les écrans
        public static object SetMaxRefresh(string device)
        {
            bool found = false;
            foreach (Screen s in Screen.AllScreens)
            {
                // A null device selects every screen; a named one must match DeviceName exactly,
                // case included.
                if (device != null && s.DeviceName != device) continue;
                // A match counts as found even when its mode is unreadable or already at its
                // highest rate, so only a name matching no screen throws below.
                found = true;
                var d = Read(s.DeviceName);
                if (d == null || (int)d["maxHz"] <= (int)d["hz"]) continue;
                DEVMODE m = NewMode();
                m.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY;
                m.dmPelsWidth = (int)d["width"];
                m.dmPelsHeight = (int)d["height"];
                m.dmDisplayFrequency = (int)d["maxHz"];
                // Any nonzero result throws at once, so screens after a refused one are left
                // untouched while those already switched keep their new rate.
                int rc = ChangeDisplaySettingsEx(s.DeviceName, ref m, IntPtr.Zero, CDS_UPDATEREGISTRY, IntPtr.Zero);
                if (rc != 0) throw new Exception("Fréquence refusée par l'écran " + s.DeviceName + " (code " + rc + ").");
            }
            if (!found) throw new Exception("Écran inconnu : " + device);
            return List();
        }
    }
}
