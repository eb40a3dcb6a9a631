using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace Alrora
{
    // Mesure du framerate par capture des "present" DirectX émis par une application
    // (jeu, vidéo, viseur). La capture lit les événements de présentation de Microsoft-Windows
    // -DxgKrnl (DXGI, DX10-12) et de Microsoft-Windows-D3D9 (DX9) via une session d'événements
    // temps réel. Aucun hook, aucune injection dans le jeu : l'OS fournit les instants de
    // présentation. Deux stats coexistent :
    //   - live   : fenêtre glissante des 2000 dernières images (alimente le badge/graphe du jeu)
    //   - mark   : capture cumulée depuis le dernier marqueur de zone (délimite une scène fixe)
    public static class Fps
    {
        private static readonly Guid DXGI = new Guid("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9"); // Microsoft-Windows-DxgKrnl
        private static readonly Guid D3D9 = new Guid("783ACA0A-790E-4D7F-8451-AA850511C6B9"); // Microsoft-Windows-D3D9

        private const string SessionName = "AlroraFrameTimes";
        private const ushort DXGI_PRESENT_START = 42, DXGI_PRESENT_MPO_START = 55, D3D9_PRESENT_START = 1;
        // EVENT_TRACE_PROPERTIES suivie de deux zones de 2048 octets : le nom du logger puis
        // le nom du fichier de log. On alloue la structure + ces zones contiguës.
        private const int PROPS_SIZE = 120;
        private const int NAME_BYTES = 2048;
        private const int CaptureMax = 600_000; // plafond mémoire de la capture (~10 min à 1000 FPS)

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern uint StartTrace(out ulong handle, string name, IntPtr props);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern uint ControlTrace(ulong handle, string name, IntPtr props, uint code);
        [DllImport("advapi32.dll")]
        private static extern uint EnableTraceEx2(ulong handle, ref Guid provider, uint control, byte level, ulong any, ulong all, uint timeout, IntPtr parameters);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern ulong OpenTrace(ref EVENT_TRACE_LOGFILE logfile);
        [DllImport("advapi32.dll")]
        private static extern uint ProcessTrace(ulong[] handles, uint count, IntPtr start, IntPtr end);
        [DllImport("advapi32.dll")]
        private static extern uint CloseTrace(ulong handle);

        private static readonly object Lock = new object();
        private static ulong session = 0, trace = 0;
        private static volatile int targetPid = 0;
        private static volatile bool running = false;
        private static string api = null;

        private static long lastPresent = 0;
        private static readonly Queue<long> recent = new Queue<long>();                 // 1 s, indépendant de la séance et de la zone
        private static readonly List<float> window = new List<float>();                 // 2000 dernières frametimes : alimente badge + courbe
        private static readonly List<float> capture = new List<float>();                // frametimes de la zone marquée (cumulée)
        private static long captureStart = 0;
        private static readonly List<float> bench = new List<float>();                  // capture du test de performance en cours
        private static volatile bool benchActive = false;
        private static long benchStart = 0;
        /// <summary>
        /// Event timestamps can be turned into milliseconds with Stopwatch's frequency only because
        /// Props sets ClientContext to 1, the QPC clock that Stopwatch also reads.
        /// </summary>
        private static readonly double TickMs = 1000.0 / Stopwatch.Frequency;
        private static Thread worker;
        // Les délégués doivent rester référencés pour ne pas être collectés par le GC pendant que
        // le système peut encore invoquer les callbacks.
        private static EventRecordCallback callback;
        private static BufferCallback bufferCb;
        /// <summary>
        /// Field order and types mirror the native logfile structure that OpenTrace reads and
        /// fills, and reordering shifts what the system writes into each field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct EVENT_TRACE_LOGFILE
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string LogFileName;
            [MarshalAs(UnmanagedType.LPWStr)] public string LoggerName;
            public long CurrentTime;
            public uint BuffersRead;
            public uint ProcessTraceMode;
            public EVENT_TRACE CurrentEvent;
            public TRACE_LOGFILE_HEADER LogfileHeader;
            public BufferCallback BufferCallback;
            public uint BufferSize, Filled, EventsLost;
            public EventRecordCallback EventRecordCallback;
            public uint IsKernelTrace;
            public IntPtr Context;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct EVENT_TRACE_HEADER
        {
            public ushort Size, FieldTypeFlags;
            public uint Version, ThreadId, ProcessId;
            public long TimeStamp;
            public Guid Guid;
            public uint KernelTime, UserTime;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct EVENT_TRACE
        {
            public EVENT_TRACE_HEADER Header;
            public uint InstanceId, ParentInstanceId;
            public Guid ParentGuid;
            public IntPtr MofData;
            public uint MofLength, ClientContext;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SYSTEMTIME
        {
            public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TIME_ZONE_INFORMATION
        {
            public int Bias;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string StandardName;
            public SYSTEMTIME StandardDate;
            public int StandardBias;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DaylightName;
            public SYSTEMTIME DaylightDate;
            public int DaylightBias;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TRACE_LOGFILE_HEADER
        {
            public uint BufferSize, Version, ProviderVersion, NumberOfProcessors;
            public long EndTime;
            public uint TimerResolution, MaximumFileSize, LogFileMode, BuffersWritten;
            public Guid LogInstanceGuid;
            public IntPtr LoggerName, LogFileName;
            public TIME_ZONE_INFORMATION TimeZone;
            public long BootTime;
            public long PerfFreq;
            public long StartTime;
            public uint ReservedFlags;
            public uint BuffersLost;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void EventRecordCallback(IntPtr record);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint BufferCallback(IntPtr logfile);

        private static IntPtr Props()
        {
            int size = PROPS_SIZE + 2 * NAME_BYTES;
            IntPtr p = Marshal.AllocHGlobal(size);
            // AllocHGlobal leaves the memory uninitialised, and every field not written below,
            // including both name areas, must read as zero.
            for (int i = 0; i < size; i++) Marshal.WriteByte(p, i, 0);
            Marshal.WriteInt32(p, 0, size); // Wnode.BufferSize
            Marshal.WriteInt32(p, 40, 1); // Wnode.ClientContext : horloge QPC
            Marshal.WriteInt32(p, 44, 0x00020000); // Wnode.Flags : WNODE_FLAG_TRACED_GUID
            Marshal.WriteInt32(p, 48, 64); // BufferSize
            Marshal.WriteInt32(p, 52, 4); // MinimumBuffers
            Marshal.WriteInt32(p, 56, 32); // MaximumBuffers
            Marshal.WriteInt32(p, 64, 256); // LogFileMode : EVENT_TRACE_REAL_TIME_MODE
            Marshal.WriteInt32(p, 68, 1); // FlushTimer
            // Offsets count from the start of the buffer: the logger name area starts at byte 120
            // and the log file area 2048 bytes later, both left zeroed.
            Marshal.WriteInt32(p, 116, PROPS_SIZE); // LoggerNameOffset
            Marshal.WriteInt32(p, 112, PROPS_SIZE + NAME_BYTES); // LogFileNameOffset
            return p;
        }

        private static void OnEvent(IntPtr rec)
        {
            try
            {
                // These offsets are those of EVENT_HEADER inside an EVENT_RECORD, which holds only
                // because ProcessTraceMode requests event-record callbacks. The process test comes
                // first because presents from every process arrive here.
                int pid = Marshal.ReadInt32(rec, 12); // EVENT_HEADER.ProcessId
                if (pid != targetPid) return;
                ushort id = (ushort)Marshal.ReadInt16(rec, 40); // EVENT_HEADER.EventDescriptor.Id
                byte[] gb = new byte[16];
                Marshal.Copy(new IntPtr(rec.ToInt64() + 24), gb, 0, 16);
                Guid prov = new Guid(gb);
                string detected;
                if (prov == DXGI && (id == DXGI_PRESENT_START || id == DXGI_PRESENT_MPO_START)) detected = "DirectX 10-12";
                else if (prov == D3D9 && id == D3D9_PRESENT_START) detected = "DirectX 9";
                else return;
                long ts = Marshal.ReadInt64(rec, 16); // EVENT_HEADER.TimeStamp
                lock (Lock)
                {
                    // The first provider seen for this process fixes the API. Presents from the
                    // other provider are then dropped, so two present streams are never
                    // interleaved into one frametime series.
                    if (api == null) api = detected;
                    else if (api != detected) return;
                    // The first present after a reset only sets the reference. A timestamp not
                    // later than the previous one yields no frametime.
                    if (lastPresent != 0 && ts > lastPresent)
                    {
                        float dt = (float)((ts - lastPresent) * TickMs);
                        // A gap of a second or more (pause, window switch) is left out of every
                        // statistic, yet lastPresent still moves on and recent still counts the
                        // present.
                        if (dt < 1000)
                        {
                            window.Add(dt);
                            if (window.Count > 2000) window.RemoveRange(0, window.Count - 2000);
                            // capture and bench stop growing at CaptureMax. Later frames are
                            // dropped, not rotated, so their summaries cover the first 600,000
                            // frames.
                            if (capture.Count < CaptureMax) capture.Add(dt);
                            if (benchActive && bench.Count < CaptureMax) bench.Add(dt);
                        }
                    }
                    lastPresent = ts;
                    // recent is trimmed only in Get, so until Get runs it keeps every timestamp.
                    recent.Enqueue(ts);
                }
            }
            catch { }
        }

        private static void EnsureSession()
        {
            if (running) return;
            IntPtr props = Props();
            try
            {
                // Lance notre logger. Si la session existe déjà (laissée par une instance
                // précédente, crash, ou administrateur tiers), on l'arrête puis on relance pour
                // reprendre le contrôle.
                ControlTrace(0, SessionName, props, 1); // EVENT_TRACE_CONTROL_STOP
                // ControlTrace writes session details back into the buffer, so StartTrace gets a
                // freshly zeroed one. The stop's result is ignored, so an error such as no session
                // of that name does not prevent the start.
                Marshal.FreeHGlobal(props);
                props = Props();
                ulong handle;
                uint r = StartTrace(out handle, SessionName, props);
                // 5 is ERROR_ACCESS_DENIED, because a real-time session needs administrator
                // rights.
                if (r == 5) throw new Exception("Droits administrateur requis pour mesurer les FPS.");
                if (r != 0) throw new Exception("Session de mesure impossible (erreur " + r + ").");
                session = handle;
                Guid dxgi = DXGI, d9 = D3D9;
                // Control 1 enables the provider at level 4 (informational) with every keyword bit
                // set.
                EnableTraceEx2(session, ref dxgi, 1, 4, ulong.MaxValue, 0, 0, IntPtr.Zero);
                EnableTraceEx2(session, ref d9, 1, 4, ulong.MaxValue, 0, 0, IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(props);
            }
            callback = new EventRecordCallback(OnEvent);
            // Returning 0 makes ProcessTrace return, so once running is false the worker ends at
            // the next buffer delivery.
            bufferCb = delegate(IntPtr l) { return running ? 1u : 0u; };
            // 0x10000000 asks for EVENT_RECORD callbacks, which OnEvent's offsets assume, and
            // 0x100 reads the session in real time rather than from a file.
            var log = new EVENT_TRACE_LOGFILE
            {
                LoggerName = SessionName,
                ProcessTraceMode = 0x10000000 | 0x100,
                EventRecordCallback = callback,
                BufferCallback = bufferCb
            };
            trace = OpenTrace(ref log);
            // OpenTrace reports failure with an all-ones handle. StopSession then tears down the
            // session just started.
            if (trace == ulong.MaxValue)
            {
                StopSession();
                throw new Exception("Lecture des événements graphiques impossible.");
            }
            running = true;
            ulong mine = trace;
            worker = new Thread(delegate()
            {
                try
                {
                    ProcessTrace(new ulong[] { mine }, 1, IntPtr.Zero, IntPtr.Zero); // bloquant jusqu'à CloseTrace/arrêt
                }
                catch { }
                // Clearing running here lets the next Start build a new session after the trace
                // ends on its own. A trace already replaced by a newer session leaves it alone.
                if (trace == mine) running = false;
            });
            worker.IsBackground = true;
            worker.Start();
        }

        private static void StopSession()
        {
            running = false;
            // trace is zero before OpenTrace and all ones after a failed one, and neither is a
            // handle to close.
            if (trace != 0 && trace != ulong.MaxValue) { CloseTrace(trace); trace = 0; }
            IntPtr props = Props();
            try { ControlTrace(0, SessionName, props, 1); }
            finally { Marshal.FreeHGlobal(props); }
            session = 0;
        }

        public static object Start(int pid)
        {
            lock (Lock)
            {
                // A repeated Start for the same process keeps all statistics. A new pid resets
                // everything except the bench capture.
                if (pid != targetPid)
                {
                    targetPid = pid;
                    api = null;
                    lastPresent = 0;
                    recent.Clear();
                    window.Clear();
                    capture.Clear();
                    captureStart = Stopwatch.GetTimestamp();
                }
            }
            EnsureSession();
            return true;
        }

        public static object Stop()
        {
            // Zeroing the pid first makes events still being delivered fail OnEvent's filter. It
            // also means the next Start resets the stats even for the same process.
            targetPid = 0;
            if (session != 0 || running) StopSession();
            return true;
        }

        // Centiles sur 1 échantillon par image. Les percentiles élevés (p99) raflent les pires
        // images de la zone, donc la mesure est stable ; une image lisse ne coûte rien.
        private static float Percentile(List<float> sorted, double p)
        {
            if (sorted.Count == 0) return 0;
            // This is nearest rank by rounding. With 300 sorted frames, p = 0.99 gives index
            // round(296.01) = 296, the fourth-slowest frame.
            int i = (int)Math.Min(sorted.Count - 1, Math.Max(0, Math.Round(p * (sorted.Count - 1))));
            return sorted[i];
        }

        private static Dictionary<string, object> Summary(List<float> frames)
        {
            var r = new Dictionary<string, object>();
            r["frames"] = frames.Count;
            // With fewer than two frames the FPS fields are null and the frametime and stutter
            // keys are absent.
            if (frames.Count < 2)
            {
                r["avg"] = null;
                r["low1"] = null;
                r["low01"] = null;
                return r;
            }
            double sum = 0;
            foreach (float d in frames) sum += d;
            var sorted = new List<float>(frames);
            sorted.Sort();
            // For example, 120 frames totalling 2000 ms give 60.0 FPS. low1 uses the same
            // conversion, so a 25 ms p99 frame gives 40.0.
            r["avg"] = Math.Round(1000.0 * frames.Count / sum, 1);       // FPS = images / durée réelle de la zone
            r["low1"] = Math.Round(1000.0 / Percentile(sorted, 0.99), 1);// 1 % le plus lent
            r["low01"] = Math.Round(1000.0 / Percentile(sorted, 0.999), 1);// 0.1 % le plus lent
            r["frametimeAvg"] = Math.Round(sum / frames.Count, 2);       // ms : temps d'une image (confort perçu)
            r["frametimeP99"] = Math.Round(Percentile(sorted, 0.99), 2);
            float median = Percentile(sorted, 0.5);
            int stutters = 0;
            foreach (float d in frames)
            {
                // Both tests must hold. With a 4 ms median, a 10 ms frame exceeds twice the median
                // but stays under 12 ms and is not counted. With an 8 ms median, 17 ms counts and
                // 14 ms does not.
                if (d > median * 2.0 && d > 12) stutters++; // image > 2x la médiane = saccade (>12 ms)
            }
            r["stutters"] = stutters;
            return r;
        }

        public static object Get(int points)
        {
            var r = new Dictionary<string, object>();
            lock (Lock)
            {
                long now = Stopwatch.GetTimestamp();
                long freq = Stopwatch.Frequency;
                while (recent.Count > 0 && now - recent.Peek() > freq) recent.Dequeue();
                r["active"] = running && targetPid != 0;
                r["pid"] = targetPid;
                r["api"] = api;
                // Plus d'image depuis 1,5 s : l'app n'arrive plus à rendre (gel, scène figée).
                bool stale = lastPresent == 0 || now - lastPresent > freq * 3 / 2;
                r["fps"] = stale ? null : (object)recent.Count;
                // low1 comes from the last 300 frames only, about 2.5 s at 120 FPS, so it follows
                // recent drops rather than the whole window.
                var recentFrames = window.Count > 300 ? window.GetRange(window.Count - 300, 300) : new List<float>(window);
                var stats = Summary(recentFrames);
                r["low1"] = stale ? null : stats["low1"];
                r["frametime"] = stale || window.Count == 0 ? null : (object)Math.Round(window[window.Count - 1], 2);
                int n = Math.Min(points, window.Count);
                var graph = new List<object>(n);
                for (int i = window.Count - n; i < window.Count; i++) graph.Add(Math.Round(window[i], 2));
                r["graph"] = graph;
                r["captureSeconds"] = Math.Round((double)(now - captureStart) / freq, 1);
            }
            return r;
        }

        // Démarre la capture du test de performance (dédiée, ne perturbe pas la courbe live).
        public static object BenchStart()
        {
            lock (Lock)
            {
                bench.Clear();
                benchStart = Stopwatch.GetTimestamp();
                benchActive = true;
            }
            return true;
        }

        // Arrête la capture, renvoie le résumé FPS + une courbe (FPS par tranche) et purge.
        public static object BenchStop()
        {
            Dictionary<string, object> summary;
            var curve = new List<object>();
            lock (Lock)
            {
                // This is cleared under the same lock as the summary, so no later frame enters
                // bench once the run is reported.
                benchActive = false;
                summary = Summary(bench);
                summary["seconds"] = Math.Round((double)(Stopwatch.GetTimestamp() - benchStart) / Stopwatch.Frequency, 1);
                summary["api"] = api;
                // Une courbe = le PIRE frametime par tranche (max), pas la moyenne : ainsi les pics
                // et saccades ressortent, en cohérence avec le graphe live. ~600 points.
                int step = Math.Max(1, bench.Count / 600);
                for (int i = 0; i < bench.Count; i += step)
                {
                    float worst = 0f;
                    for (int j = i; j < Math.Min(bench.Count, i + step); j++) if (bench[j] > worst) worst = bench[j];
                    curve.Add(Math.Round(worst, 2));
                }
                bench.Clear();
            }
            summary["curve"] = curve;
            return summary;
        }

        // Référence les images de la zone : résumé sur la capture cumulée, purgée si demandée.
        // (reset=false rend un résumé SANS réinitialiser.)
        public static object Mark(bool reset)
        {
            Dictionary<string, object> r;
            lock (Lock)
            {
                r = Summary(capture);
                r["seconds"] = Math.Round((double)(Stopwatch.GetTimestamp() - captureStart) / Stopwatch.Frequency, 1);
                r["api"] = api;
                if (reset)
                {
                    capture.Clear();
                    captureStart = Stopwatch.GetTimestamp();
                }
            }
            return r;
        }
    }
}
