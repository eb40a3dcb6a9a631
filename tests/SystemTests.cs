/*
 * Runs the admin, registry, process, network and load commands through T.Run on this Linux machine
 * under mono, creating its own registry key, executable, listener and busy thread and removing the
 * key and executable at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

public class SystemTests
{
    [Fact]
    public void IsAdminFollowsTheUser()
    {
        // Administrator is expected to mean running as root here.
        Assert.Equal(Environment.UserName == "root", T.Run("isAdmin"));
    }

    [Fact]
    public void RegistryWritesEachKindReadsListsAndDeletes()
    {
        // Each C# "\\\\" reaches the JSON as two backslashes, which the parser reads as one. key
        // closes the path quote and each write opens with the value name, so an argument reads
        // {hive:'HKCU',path:'…',name:'a',kind:'DWord',value:-1}.
        string sub = Guid.NewGuid().ToString("N"), key = "'HKCU',path:'Software\\\\ProgramTests\\\\" + sub + "'";
        string[] writes = { "a',kind:'DWord',value:-1", "b',kind:'QWord',value:5000000000", "c',kind:'String',value:'x'",
            "d',kind:'ExpandString',value:'%TEMP%'", "e',kind:'Binary',value:[0,255]", "f',kind:'MultiString',value:['x','y']" };
        foreach (string w in writes) Assert.Equal(true, T.Run("reg.write", "{hive:" + key + ",name:'" + w + "}"));
        // The DWord written as -1 reads back as 4294967295, its unsigned 32-bit value.
        Assert.Equal("{\"exists\":true,\"kind\":\"DWord\",\"value\":4294967295}", T.S(T.Run("reg.read", "{hive:" + key + ",name:'a'}")));
        Assert.Equal("{\"exists\":true,\"kind\":\"ExpandString\",\"value\":\"%TEMP%\"}", T.S(T.Run("reg.read", "{hive:" + key + ",name:'d'}")));
        var values = ((List<object>)T.Run("reg.values", "{hive:" + key + "}")).Select(v => T.S(v)).ToList();
        // The subkey is new, so there are exactly six values, one per write.
        Assert.Equal(6, values.Count);
        Assert.Contains("{\"name\":\"b\",\"kind\":\"QWord\",\"value\":5000000000}", values);
        Assert.Contains("{\"name\":\"e\",\"kind\":\"Binary\",\"value\":[0,255]}", values);
        Assert.Contains("{\"name\":\"f\",\"kind\":\"MultiString\",\"value\":[\"x\",\"y\"]}", values);
        Assert.Contains("{\"name\":\"c\",\"kind\":\"String\",\"value\":\"x\"}", values);
        Assert.Equal(true, T.Run("reg.delete", "{hive:" + key + ",name:'a'}"));
        Assert.Equal("{\"exists\":false}", T.S(T.Run("reg.read", "{hive:" + key + ",name:'a'}")));
        Assert.Contains(sub, (string[])T.Run("reg.subkeys", "{hive:'HKCU',path:'Software\\\\ProgramTests'}"));
        var e = Assert.Throws<Exception>(() => T.Run("reg.read", "{hive:'HKXX',path:'a',name:'b'}"));
        Assert.Equal("Ruche inconnue : HKXX", e.Message);
        // Cleanup uses the Registry class directly, with single backslashes.
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\ProgramTests\\" + sub);
    }

    [Fact]
    public void ProcessesAreListedReprioritisedAndKilledByName()
    {
        // Copying /bin/sleep under a random name gives a process that proc.list and proc.kill can
        // find by a name no other process has.
        string name = "zz" + Guid.NewGuid().ToString("N").Substring(0, 10);
        string exe = Path.Combine(Path.GetTempPath(), name);
        File.Copy("/bin/sleep", exe);
        using (Process child = Process.Start(exe, "60"))
        {
            // The listing is expected to add .exe to the executable's name.
            Assert.Contains(T.S(new Dictionary<string, object> { { "pid", child.Id }, { "name", name + ".exe" } }),
                ((List<object>)T.Run("proc.list")).Select(T.S));
            var info = T.D(T.Run("proc.info", "{pid:" + child.Id + "}"));
            Assert.Equal(exe, info["path"]);
            Assert.True((long)info["memory"] > 0);
            // An unknown pid gives a null path and an empty title rather than an error.
            Assert.Equal("{\"path\":null,\"title\":\"\"}", T.S(T.Run("proc.info", "{pid:99999999}")));
            Assert.Equal("Idle", T.Run("proc.priority", "{pid:" + child.Id + ",level:'Idle'}"));
            // RealTime is expected to come back as High.
            Assert.Equal("High", T.Run("proc.priority", "{pid:" + child.Id + ",level:'RealTime'}"));
            // Killing by name ignores case, .EXE against .exe, and reports 1 process.
            Assert.Equal(1, T.Run("proc.kill", "{names:['" + name + ".EXE']}"));
            Assert.True(child.WaitForExit(5000));
        }
        File.Delete(exe);
    }

    [Fact]
    public void PingsAndTcpPingsTheLoopback()
    {
        Assert.True((long)T.Run("net.ping", "{host:'127.0.0.1'}") >= 0);
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        Assert.True((long)T.Run("net.tcping", "{host:'127.0.0.1',port:" + port + "}") >= 0);
        l.Stop();
        // Once the listener stops, the same port gives -1, as does a name under the reserved
        // .invalid domain, which does not resolve.
        Assert.Equal(-1L, T.Run("net.tcping", "{host:'127.0.0.1',port:" + port + "}"));
        Assert.Equal(-1L, T.Run("net.tcping", "{host:'nonexistent.invalid',port:80}"));
    }

    [Fact]
    public void TopListsTheBusiestProcessFirst()
    {
        bool stop = false;
        // The spinning thread keeps this test process the busiest during diag.top; Volatile.Read
        // makes each pass see the later write to stop.
        var spin = new Thread(() => { while (!Volatile.Read(ref stop)) { } });
        spin.Start();
        var top = (List<Dictionary<string, object>>)T.Run("diag.top", "{count:2}");
        stop = true;
        Assert.Equal(2, top.Count);
        // Entries are expected in descending cpu order, this process first.
        Assert.Equal(Process.GetCurrentProcess().Id, top[0]["pid"]);
        Assert.True((double)top[0]["cpu"] >= (double)top[1]["cpu"]);
    }
}
