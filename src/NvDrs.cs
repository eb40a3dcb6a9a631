/*
 * Reads and writes settings of the NVIDIA global driver profile through NVAPI, fetching each
 * function pointer by numeric ID from nvapi_QueryInterface. Get and Set go through Run, which
 * holds the Gate lock so only one session exists at a time. RunLocked creates a session, loads it,
 * fetches the global profile, runs the body, saves if asked, and always destroys the session. Both
 * operations share one setting-buffer layout, which is zeroed and stamped with its version before
 * each use.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Alrora
{
    // Profil global NVIDIA (nvapi64 + DRS). Tous les accès passent par un verrou.
    public static class NvDrs
    {
        private static readonly object Gate = new object();

        // DRS_SETTING : 12320 octets, version = taille | (1 << 16).
        const int SETTING_SIZE = 12320;
        /// <summary>
        /// 12320 | 65536 gives 77856, the value written into the first four bytes before each call.
        /// </summary>
        const uint SETTING_VER = SETTING_SIZE | (1 << 16);
        // Après la version et le nom UTF-16 (4096 octets) : identifiant, type, emplacement ; valeur courante plus loin.
        const int OFF_ID = 4100, OFF_TYPE = 4104, OFF_LOCATION = 4108, OFF_CURRENT = 8220;
        /// <summary>
        /// The restore call returns this when the profile holds no override; Set counts it as
        /// applied.
        /// </summary>
        const int NVAPI_SETTING_NOT_FOUND = -160;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int D0();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DSessionOut(out IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DSession(IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DProfileOut(IntPtr session, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DGetSetting(IntPtr session, IntPtr profile, uint id, IntPtr setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DSetSetting(IntPtr session, IntPtr profile, IntPtr setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DRestore(IntPtr session, IntPtr profile, uint id);

        [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr QueryInterface(uint id);

        /// <summary>
        /// A new delegate is resolved on every call, and a null pointer for the ID throws, so the
        /// failure surfaces inside Run.
        /// </summary>
        static T Fn<T>(uint id) where T : class
        {
            IntPtr p = QueryInterface(id);
            if (p == IntPtr.Zero) throw new Exception("Fonction NVAPI indisponible.");
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        static bool inited = false;

        /// <summary>
        /// Only success is cached. A failed or throwing initialisation, including nvapi64.dll
        /// failing to load, returns false and is retried on the next call.
        /// </summary>
        static bool Init()
        {
            if (inited) return true;
            try { if (Fn<D0>(0x0150E828).Invoke() != 0) return false; inited = true; return true; }
            catch { return false; }
        }

        delegate object WithSession(IntPtr session, IntPtr profile);

        static object Run(WithSession body, bool save)
        {
            lock (Gate) return RunLocked(body, save);
        }

        static object RunLocked(WithSession body, bool save)
        {
            if (!Init()) throw new Exception("Réglages NVIDIA disponibles uniquement avec une carte NVIDIA.");
            IntPtr session;
            if (Fn<DSessionOut>(0x0694D52E).Invoke(out session) != 0) throw new Exception("Session NVIDIA impossible.");
            try
            {
                // Each step stops at its first nonzero status; the finally block still destroys
                // the session created above.
                if (Fn<DSession>(0x375DBD6B).Invoke(session) != 0) throw new Exception("Lecture des réglages NVIDIA impossible.");
                IntPtr profile;
                if (Fn<DProfileOut>(0x617BFF9F).Invoke(session, out profile) != 0) throw new Exception("Profil global NVIDIA introuvable.");
                object r = body(session, profile);
                // Saving runs only after body returns, so if body throws, nothing changed in this
                // session is saved.
                if (save && Fn<DSession>(0xFCBC7E14).Invoke(session) != 0) throw new Exception("Enregistrement des réglages NVIDIA impossible.");
                return r;
            }
            finally { Fn<DSession>(0xDAD9CFF8).Invoke(session); }
        }

        public static bool Supported()
        {
            return Init();
        }

        public static object Get(List<string> ids)
        {
            return Run(delegate (IntPtr s, IntPtr p)
            {
                Dictionary<string, object> outp = new Dictionary<string, object>();
                DGetSetting getSetting = Fn<DGetSetting>(0x73BF8338);
                IntPtr buf = Marshal.AllocHGlobal(SETTING_SIZE);
                try
                {
                    foreach (string key in ids)
                    {
                        // Keys must be decimal numbers; a key Convert cannot parse throws and
                        // fails the whole request.
                        uint id = Convert.ToUInt32(key);
                        // The one buffer is reused for every ID, so it is cleared and its version
                        // restamped each time.
                        for (int i = 0; i < SETTING_SIZE; i += 4) Marshal.WriteInt32(buf, i, 0);
                        Marshal.WriteInt32(buf, 0, unchecked((int)SETTING_VER));
                        int rc = getSetting(s, p, id, buf);
                        Dictionary<string, object> o = new Dictionary<string, object>();
                        if (rc == 0)
                        {
                            // The current value is read as unsigned and the location as a raw
                            // integer. Any other status is reported under code with found false,
                            // and the loop continues.
                            o["value"] = (uint)Marshal.ReadInt32(buf, OFF_CURRENT);
                            o["location"] = Marshal.ReadInt32(buf, OFF_LOCATION);
                            o["found"] = true;
                        }
                        else { o["found"] = false; o["code"] = rc; }
                        outp[key] = o;
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
                return outp;
            }, false);
        }

        // null = remettre le réglage par défaut NVIDIA.
        public static object Set(Dictionary<string, object> values)
        {
            return Run(delegate (IntPtr s, IntPtr p)
            {
                DSetSetting setSetting = Fn<DSetSetting>(0x577DD202);
                DRestore restore = Fn<DRestore>(0x53F0381E);
                IntPtr buf = Marshal.AllocHGlobal(SETTING_SIZE);
                int applied = 0;
                try
                {
                    foreach (KeyValuePair<string, object> kv in values)
                    {
                        uint id = Convert.ToUInt32(kv.Key);
                        if (kv.Value == null)
                        {
                            // Restore failures other than not-found are neither counted nor
                            // thrown.
                            int rc = restore(s, p, id);
                            // Pas de surcharge = réglage déjà par défaut.
                            if (rc == 0 || rc == NVAPI_SETTING_NOT_FOUND) applied++;
                        }
                        else
                        {
                            for (int i = 0; i < SETTING_SIZE; i += 4) Marshal.WriteInt32(buf, i, 0);
                            Marshal.WriteInt32(buf, 0, unchecked((int)SETTING_VER));
                            Marshal.WriteInt32(buf, OFF_ID, unchecked((int)id));
                            Marshal.WriteInt32(buf, OFF_TYPE, 0);  // DWORD
                            // Only the low 32 bits are kept, so -1 becomes 0xFFFFFFFF and larger
                            // values are truncated.
                            Marshal.WriteInt32(buf, OFF_CURRENT, unchecked((int)Convert.ToUInt32(Convert.ToInt64(kv.Value) & 0xFFFFFFFF)));
                            int rc = setSetting(s, p, buf);
                            // A refused value throws and ends the loop. Because saving follows the
                            // body, settings already written in this request are not saved.
                            if (rc != 0) throw new Exception("Réglage NVIDIA refusé (0x" + id.ToString("X8") + ", code " + rc + ").");
                            applied++;
                        }
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
                // Counts both restored and written settings; the caller sees it only after a
                // successful save.
                return applied;
            }, true);
        }
    }
}
