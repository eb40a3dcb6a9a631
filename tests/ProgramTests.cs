/*
 * Starts the built Program.exe under mono and drives it over redirected stdin and stdout, one JSON
 * request per line and one JSON reply per answered line, each reply carrying its request's id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

public class ProgramTests
{
    [Fact]
    public void StartsReadyThenAnswersEachLineByItsId()
    {
        var psi = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program.exe"))
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        using (Process p = Process.Start(psi))
        {
            // A ready reply with id 0 comes before any request is read.
            Assert.Equal("{\"id\":0,\"ok\":true,\"result\":\"ready\"}", p.StandardOutput.ReadLine());
            // Five lines go in; the blank one gets no reply, so four replies are read, and the
            // unparseable line is answered with id 0 since no id can be read from it.
            p.StandardInput.WriteLine("{\"id\":7,\"cmd\":\"ping\"}\n\n{\"id\":8,\"cmd\":\"nope\"}\nnot json\n{\"id\":9,\"cmd\":\"timer.set\"}");
            // Replies are checked with Contains, so their order is not asserted.
            var replies = new List<string> { p.StandardOutput.ReadLine(), p.StandardOutput.ReadLine(), p.StandardOutput.ReadLine(), p.StandardOutput.ReadLine() };
            // Closing stdin ends the input; the process must then exit within 10 s with code 0.
            p.StandardInput.Close();
            Assert.True(p.WaitForExit(10000));
            Assert.Equal(0, p.ExitCode);
            Assert.Contains("{\"id\":7,\"ok\":true,\"result\":\"pong\"}", replies);
            Assert.Contains("{\"id\":8,\"ok\":false,\"error\":\"Commande inconnue : nope\"}", replies);
            Assert.Contains(replies, r => r.StartsWith("{\"id\":0,\"ok\":false,\"error\":"));
            // une résolution demandée, que le nettoyage de Main relâche avant de sortir (code 0)
            Assert.Contains(replies, r => r.StartsWith("{\"id\":9,\"ok\":true,\"result\":{\"min\":156250,\"max\":5000,\"current\":5000"));
        }
    }
}
