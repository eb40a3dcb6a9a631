/*
 * Builds one 256-entry gamma ramp from brightness, contrast and gamma values, and applies it to
 * the device context of every screen. Set and Reset both go through Apply. The modified flag
 * records whether the last Set reached at least one display, so Reset only restores the neutral
 * ramp after a change, unless it is forced.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Alrora
{
    public static class Gamma
    {
        [DllImport("gdi32.dll")]
        static extern bool SetDeviceGammaRamp(IntPtr hdc, ref RAMP ramp);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateDC(string driver, string device, string output, IntPtr init);
        [DllImport("gdi32.dll")]
        static extern bool DeleteDC(IntPtr hdc);

        [StructLayout(LayoutKind.Sequential)]
        struct RAMP
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public ushort[] Red;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public ushort[] Green;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public ushort[] Blue;
        }

        static bool modified = false;

        // noms de device des écrans actifs (DISPLAY1, DISPLAY2…)
        static IEnumerable<string> Displays()
        {
            foreach (Screen s in Screen.AllScreens)
                yield return s.DeviceName;
        }

        // brightness 0..100 (50 = neutre), contrast 0..100 (50 = neutre), gamma 0.3..3 (1 = neutre)
        static int Apply(double brightness, double contrast, double gamma)
        {
            var ramp = new RAMP { Red = new ushort[256], Green = new ushort[256], Blue = new ushort[256] };
            // Contrast 50 gives slope 1 and contrast 100 gives slope 2, which stretches values
            // away from mid-grey; anything under 10 is held at 0.2.
            double slope = Math.Max(0.2, contrast / 50.0);
            // Brightness maps linearly to a shift of -0.3 to +0.3 of full scale, and 50 gives 0.
            double offset = (brightness - 50.0) / 100.0 * 0.6;
            double g = Math.Max(0.3, Math.Min(3.0, gamma));
            for (int i = 0; i < 256; i++)
            {
                // Neutral inputs give the identity ramp with v = i/255, so entry 128 becomes 128 ×
                // 257 = 32896 and entry 255 becomes 65535.
                double v = Math.Pow(i / 255.0, 1.0 / g);
                v = (v - 0.5) * slope + 0.5 + offset;
                // The clamp keeps values inside the ushort range; with contrast 100, entry 0
                // computes -0.5 and is stored as 0.
                v = Math.Max(0.0, Math.Min(1.0, v));
                ushort val = (ushort)Math.Round(v * 65535.0);
                ramp.Red[i] = val; ramp.Green[i] = val; ramp.Blue[i] = val;
            }
            int n = 0;
            foreach (string dev in Displays())
            {
                IntPtr dc = CreateDC(null, dev, null, IntPtr.Zero);
                // Screens whose device context cannot be created are skipped and not counted.
                if (dc == IntPtr.Zero) continue;
                if (SetDeviceGammaRamp(dc, ref ramp)) n++;
                DeleteDC(dc);
            }
            return n;
        }

        public static object Set(double brightness, double contrast, double gamma)
        {
            int n = Apply(brightness, contrast, gamma);
            // A later Set that reaches no display clears the flag, even if an earlier Set had
            // succeeded.
            modified = n > 0;
            return new Dictionary<string, object> { { "displays", n } };
        }

        public static void Reset(bool force = false)
        {
            if (!modified && !force) return;
            // Restores the identity ramp and clears the flag whatever count Apply returns.
            Apply(50, 50, 1.0);
            modified = false;
        }
    }
}
