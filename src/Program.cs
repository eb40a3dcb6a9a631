/*
 * Runs a line-based JSON request loop over standard input and output. Each non-blank line holds
 * id, cmd and optional args and is dispatched by Commands.Run. Each reply is one JSON line
 * carrying the same id and either result or error. Requests run on thread-pool threads, so replies
 * can arrive out of order and only the id pairs them. Args wraps the argument object with typed
 * getters that fall back to defaults. When input closes, Main calls the reset and stop routines of
 * Native, Gamma and Fps, then returns 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Alrora
{
    public static class Program
    {
        /// <summary>
        /// Lifts the default length limit on serialized output and caps nesting at 64 levels.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
        static TextWriter Out;

        public static int Main(string[] argv)
        {
            // UTF-8 without a byte order mark, plus AutoFlush, makes each reply reach the reader
            // as soon as it is written.
            Out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
            ((StreamWriter)Out).AutoFlush = true;
            StreamReader input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            // The first line written is id 0 with result "ready", sent before any request is read.
            Send(0, true, "ready", null);

            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                string captured = line;
                // Each line is copied into its own local, so the queued delegate keeps that text
                // and not a later value of the shared loop variable.
                ThreadPool.QueueUserWorkItem(delegate { Handle(captured); });
            }

            // Nettoyage : restaurer l'état système quand l'entrée standard se ferme.
            Native.ResetTimer();
            Gamma.Reset(false);
            try { Fps.Stop(); } catch { }
            return 0;
        }

        static readonly object OutLock = new object();

        static void Send(long id, bool ok, object result, string error)
        {
            Dictionary<string, object> reply = new Dictionary<string, object>();
            reply["id"] = id;
            reply["ok"] = ok;
            if (ok) reply["result"] = result; else reply["error"] = error;
            string wire = Json.Serialize(reply);
            // Only the write is locked, so concurrent replies never interleave within a line.
            lock (OutLock) Out.WriteLine(wire);
        }

        static void Handle(string line)
        {
            // id stays 0 when the line is not valid JSON or its id cannot be read, so such errors
            // are reported under id 0.
            long id = 0;
            try
            {
                Dictionary<string, object> msg = (Dictionary<string, object>)Json.DeserializeObject(line);
                id = Convert.ToInt64(msg["id"]);
                // A missing cmd throws KeyNotFoundException. An args value that is absent or not a
                // JSON object becomes an empty argument set.
                string cmd = (string)msg["cmd"];
                Dictionary<string, object> a = msg.ContainsKey("args") && msg["args"] is Dictionary<string, object>
                    ? (Dictionary<string, object>)msg["args"] : new Dictionary<string, object>();
                object result = Commands.Run(cmd, new Args(a));
                Send(id, true, result, null);
            }
            catch (Exception e)
            {
                // The inner message is reported, so failures raised through reflection show their
                // real cause.
                Exception inner = e is System.Reflection.TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Send(id, false, null, inner.Message);
            }
        }
    }

    // Accesseur typé sur les arguments d'une commande ({} côté Node, objet côté C#).
    public class Args
    {
        readonly Dictionary<string, object> d;
        public Args(Dictionary<string, object> d) { this.d = d; }
        /// <summary>
        /// A key with a null value counts as absent, so getters return their default. A present
        /// value that Convert cannot handle throws, which becomes an error reply.
        /// </summary>
        public bool Has(string k) { return d.ContainsKey(k) && d[k] != null; }
        public string Str(string k, string def = null) { return Has(k) ? Convert.ToString(d[k]) : def; }
        public int Int(string k, int def = 0) { return Has(k) ? Convert.ToInt32(d[k]) : def; }
        public long Long(string k, long def = 0) { return Has(k) ? Convert.ToInt64(d[k]) : def; }
        public double Dbl(string k, double def = 0) { return Has(k) ? Convert.ToDouble(d[k]) : def; }
        public bool Bool(string k, bool def = false) { return Has(k) ? Convert.ToBoolean(d[k]) : def; }
        public object Raw(string k) { return Has(k) ? d[k] : null; }
        public List<string> StrList(string k)
        {
            List<string> outp = new List<string>();
            System.Collections.IEnumerable src = Raw(k) as System.Collections.IEnumerable;
            // A string is enumerable but does not count as a list here, so a bare string or any
            // non-list gives an empty list.
            if (src == null || src is string) return outp;
            foreach (object o in src) outp.Add(Convert.ToString(o));
            return outp;
        }
    }

    public static class Commands
    {
        public static object Run(string cmd, Args a)
        {
            // Names match exactly and are case-sensitive. Commands with no natural result, such as
            // reg.write, reg.delete and gamma.reset, reply true. timer.reset replies with the
            // reading taken after the reset.
            switch (cmd)
            {
                case "ping": return "pong";
                case "isAdmin":
                    return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);

                case "reg.read": return Reg.Read(a.Str("hive", null), a.Str("path", null), a.Str("name", null));
                case "reg.write": Reg.Write(a.Str("hive", null), a.Str("path", null), a.Str("name", null), a.Str("kind", null), a.Raw("value")); return true;
                case "reg.delete": Reg.Delete(a.Str("hive", null), a.Str("path", null), a.Str("name", null)); return true;
                case "reg.subkeys": return Reg.SubKeys(a.Str("hive", null), a.Str("path", null));
                case "reg.values": return Reg.Values(a.Str("hive", null), a.Str("path", null));

                case "proc.list": return Procs.List();
                case "proc.info": return Procs.Info(a.Int("pid", 0));
                case "proc.priority": return Procs.SetPriority(a.Int("pid", 0), a.Str("level", "High"));
                case "proc.kill": return Procs.Kill(a.StrList("names"));

                case "timer.get": return Native.GetTimer();
                case "timer.set": return Native.SetTimer((uint)a.Long("value", 5000));
                case "timer.reset": Native.ResetTimer(); return Native.GetTimer();

                case "mem.status": return Native.MemStatus();
                case "mem.clean": return Native.CleanMemory(a.Bool("standby", true));

                case "gamma.set": return Gamma.Set(a.Dbl("brightness", 50), a.Dbl("contrast", 50), a.Dbl("gamma", 1));
                case "gamma.reset": Gamma.Reset(a.Bool("force", false)); return true;
                case "vibrance.get": return Vibrance.Get();
                case "vibrance.set": return Vibrance.Set(a.Int("percent", 50));

                case "sys.info": return SysInfo.Get();
                case "gpu.usage": return SysInfo.GpuUsage();
                case "net.ping": return NetTools.Ping(a.Str("host", "1.1.1.1"), a.Int("timeout", 1000));
                case "net.tcping": return NetTools.TcpPing(a.Str("host", null), a.Int("port", 443), a.Int("timeout", 2000));

                case "fps.start": return Fps.Start(a.Int("pid", 0));
                case "fps.stop": return Fps.Stop();
                case "fps.get": return Fps.Get(a.Int("points", 120));
                case "fps.mark": return Fps.Mark(a.Bool("reset", true));
                case "fps.benchStart": return Fps.BenchStart();
                case "fps.benchStop": return Fps.BenchStop();

                case "display.list": return Displays.List();
                case "display.maxRefresh": return Displays.SetMaxRefresh(a.Str("device", null));

                case "diag.memory": return Diag.Memory();
                case "diag.gpu": return Diag.Gpu();
                case "diag.top": return Diag.TopProcesses(a.Int("count", 8));

                case "nvdrs.supported": return NvDrs.Supported();
                case "nvdrs.get": return NvDrs.Get(a.StrList("ids"));
                case "nvdrs.set":
                {
                    // values must be a JSON object mapping setting IDs to numbers or null;
                    // anything else is rejected before NvDrs is called.
                    Dictionary<string, object> v = a.Raw("values") as Dictionary<string, object>;
                    if (v == null) throw new Exception("Valeurs manquantes.");
                    return NvDrs.Set(v);
                }

                // Unknown names reach the client as an error reply carrying this message.
                default: throw new Exception("Commande inconnue : " + cmd);
            }
        }
    }
}
