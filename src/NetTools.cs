using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Alrora
{
    public static class NetTools
    {
        // ping ICMP réel, retourne la latence en ms (-1 si inaccessible)
        public static object Ping(string host, int timeout)
        {
            try
            {
                using (Ping p = new Ping())
                {
                    PingReply r = p.Send(host, timeout);
                    // RoundtripTime is a long like -1L, so the caller gets a long either way.
                    return r.Status == IPStatus.Success ? r.RoundtripTime : -1L;
                }
            }
            catch { return -1L; }
        }

        // latence TCP : temps pour établir la connexion au port (le "ping de jeu").
        // Les routeurs bloquent souvent l'ICMP mais pas le TCP.
        public static object TcpPing(string host, int port, int timeout)
        {
            try
            {
                // Only the first resolved address is tried, which may be IPv6.
                IPAddress[] ips = Dns.GetHostAddresses(host);
                if (ips.Length == 0) return -1L;
                using (Socket s = new Socket(ips[0].AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    IAsyncResult ar = s.BeginConnect(ips[0], port, null, null);
                    // On timeout the socket is disposed on leaving the using block, which abandons
                    // the pending connect.
                    if (!ar.AsyncWaitHandle.WaitOne(timeout)) return -1L;
                    // EndConnect throws on a refused or failed connect, and the catch then returns
                    // -1.
                    s.EndConnect(ar);
                    // The time includes only the connect, not DNS resolution.
                    return (long)Math.Round(sw.Elapsed.TotalMilliseconds);
                }
            }
            catch { return -1L; }
        }
    }
}
